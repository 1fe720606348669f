using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace F40Shared
{
    /// <summary>
    /// Runs a sequence capture on one device and handles the SDK messages it sends while the
    /// sequence is running.
    /// </summary>
    internal class Capture
    {
        private readonly AppSettings _appSettings;
        private readonly Xray _xray;
        private byte _devId;

        public event Action ImageReady;
        public event Action ManualFire;

        // Last frame: 16-bit little-endian, width * height * 2 bytes
        public byte[] RawBuffer { get; private set; }

        // Base name of the files saved by a capture
        public string ImageFileName { get; private set; } = "F40";

        public Capture(AppSettings appSettings, Xray xray)
        {
            _appSettings = appSettings;
            _xray = xray;
        }

        // PUBLIC: Start a sequence capture with the saved capture settings
        public bool StartCapture(byte devId, int width, int height)
        {
            var cs = _appSettings.Capture;
            // The callbacks receive no device id, so they trigger and fire the device stored here.
            _devId = devId;

            // The buffer is kept while the frame size matches. For example, 1024 x 1024 needs
            // 2,097,152 bytes. HandleImage copies this many bytes, so the size must follow the
            // last StartCapture.
            if (RawBuffer == null || RawBuffer.Length != width * height * 2)
                RawBuffer = new byte[width * height * 2];

            // The X-ray refuses to fire until it has been initialized
            if (cs.LightSource == 1 && !_xray.Init())
            {
                Logger.Log("X-ray system is not ready, capture not started", LogType.Error);
                return false;
            }

            // This must be set before the struct is built, because the SDK saves files under this
            // name. For example, devId 2 gives "F40_Dev2".
            ImageFileName = $"F40_Dev{devId}";
            Directory.CreateDirectory(cs.ImageFileFolder);   // saved images and recordings

            var seq = new F40Api.SEQUENCE_SETTINGS_TS
            {
                numFrame = (uint)cs.NumFrame,
                triggerType = (uint)cs.TriggerType,
                lightSource = (uint)cs.LightSource,
                intType = (uint)cs.IntType,
                fireType = (uint)cs.FireType,
                delay1 = (uint)cs.Delay1,
                delay2 = (uint)cs.Delay2,
                trigThres = (uint)cs.TrigThres,
                hitThres = (uint)cs.HitThres,
                expUncertainty = (uint)cs.ExpUncertainty,
                appBuf = cs.AppBuf,
                bufSize = (uint)cs.BufSize,
                saveImage = cs.SaveImage,
                fileType = (uint)cs.FileType,
                imageFileFolder = cs.ImageFileFolder,
                imageFileName = ImageFileName
            };

            Logger.Log($"Start sequence capture on [Dev {devId}]: NumFrame={cs.NumFrame}, TriggerType={cs.TriggerType}, LightSource={cs.LightSource}");
            // Zero means success; any other code is logged and returns false.
            uint ret = F40Api.fiAPI_StartSequenceCapture(devId, ref seq);
            Logger.LogIfError(ret, "fiAPI_StartSequenceCapture");
            return ret == 0;
        }

        // PUBLIC: Abort the sequence; the SDK then reports message 184
        public void AbortCapture(byte devId)
        {
            Logger.Log($"Abort sequence capture on [Dev {devId}]");
            uint ret = F40Api.fiAPI_AbortSequenceCapture(devId);
            Logger.LogIfError(ret, "fiAPI_AbortSequenceCapture");
        }

        // PUBLIC: Fire the X-ray for the capturing device; false when the exposure failed
        public bool FireLightSource()
        {
            return _xray.Fire(_devId);
        }

        // Callback 180 (internal trigger, X-ray light):
        // App sends trigger + Delay1 + App fires x-ray + Delay2
        public void HandleSeqTriggerReady(uint wParam, IntPtr lParam)
        {
            var cs = _appSettings.Capture;
            uint ret = F40Api.fiAPI_SendSequenceTrigger(_devId);
            Logger.LogIfError(ret, "fiAPI_SendSequenceTrigger");
            // The sleeps block the callback thread for Delay1 + Delay2 milliseconds, which keeps
            // the trigger, fire and wait steps in order.
            Thread.Sleep(cs.Delay1);
            FireLightSource();
            Thread.Sleep(cs.Delay2);
        }

        // Callback 192 (strobe, X-ray light): App fires x-ray + Delay1,
        // or leaves the fire to the user with the manual fire type
        public void HandleSeqXrayReady(uint wParam, IntPtr lParam)
        {
            var cs = _appSettings.Capture;
            // With the manual fire type there is no automatic fire and no Delay1 wait; the UI
            // fires through ManualFire.
            if (cs.FireType == 1)
            {
                ManualFire?.Invoke();
                return;
            }

            FireLightSource();
            Thread.Sleep(cs.Delay1);
        }

        // Message 181: the frame is at lParam
        public void HandleImage(uint imageIndex, IntPtr lParam)
        {
            // StartCapture must run first, because RawBuffer is null until then. lParam must hold
            // at least RawBuffer.Length bytes.
            Marshal.Copy(lParam, RawBuffer, 0, RawBuffer.Length);
            ImageReady?.Invoke();
        }
    }
}
