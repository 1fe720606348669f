/*
 * Drives the native F40Api lifecycle and settings calls. Initialize pushes folder and log settings
 * from CaptureSettings, starts the SDK and, only on success, registers a callback with a GCHandle
 * to hwnd as its context. Exit and Dispose undo this. EnumerateDevices queries the SDK on a
 * background task and hands the results to subscribers through DevicesEnumerated. The remaining
 * methods forward later setting changes straight to the SDK.
 */
using F40Shared;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace F40Demo.Services;

/// <summary>
/// Wraps F40API lifecycle: Initialize → (work) → Exit.
/// Owns nothing – only calls API functions and raises events for the ViewModel.
/// </summary>
public class DeviceService : IDisposable
{
    /// <summary>
    /// Set only when fiAPI_Initialize returns 0 and cleared by Exit. Dispose reads it to decide
    /// whether Exit is needed.
    /// </summary>
    private bool _initialized;

    private readonly CaptureSettings _captureSettings;

    // Context handle passed to the SDK together with the callback. Freed in Exit().
    private GCHandle _callbackHandle;

    public event EventHandler<List<DeviceItem>>? DevicesEnumerated;

    internal DeviceService(CaptureSettings captureSettings)
        => _captureSettings = captureSettings;

    /// <summary>
    /// Configures folders and log settings, calls fiAPI_Initialize and registers the callback.
    /// </summary>
    public uint Initialize(nint hwnd, F40Api.EventCallbackFn callback, bool loadCorrData = false)
    {
        // Each pre-initialize failure is logged and then overwritten in ret. The caller therefore
        // only sees the code from fiAPI_Initialize or fiAPI_RegisterCallbackFn.
        uint ret = F40Api.fiAPI_SetCorrectionFileFolder(_captureSettings.CorrectionFileFolder);
        Logger.LogIfError(ret, "fiAPI_SetCorrectionFileFolder");

        ret = F40Api.fiAPI_SetLogFileFolder(_captureSettings.LogFileFolder);
        Logger.LogIfError(ret, "fiAPI_SetLogFileFolder");

        ret = F40Api.fiAPI_EnableLog((uint)_captureSettings.EnableLog);
        Logger.LogIfError(ret, "fiAPI_EnableLog");

        ret = F40Api.fiAPI_SetLogLevel((uint)_captureSettings.LogLevel);
        Logger.LogIfError(ret, "fiAPI_SetLogLevel");

        var logFile = _captureSettings.LogFileFolder + System.IO.Path.DirectorySeparatorChar + "apiSampleApp.log";
        // The log file is LogFileFolder plus a separator and a fixed file name. The size argument
        // is 2 * 1024 * 1024 = 2,097,152.
        ret = F40Api.fiAPI_SetLogMedia((uint)_captureSettings.LogMedia, logFile, true, false, 2 * 1024 * 1024, false);
        Logger.LogIfError(ret, "fiAPI_SetLogMedia");

        Logger.Log("Initialize SDK");
        ret = F40Api.fiAPI_Initialize(hwnd, 0, loadCorrData);
        Logger.LogIfError(ret, "fiAPI_Initialize");

        // Only a zero return counts as success. On a nonzero code, _initialized stays false and no
        // callback is registered, so Dispose will not call Exit.
        if (ret == 0)
        {
            _initialized = true;
            Logger.Log("Register callback functions");

            // Must be freed in Exit().
            _callbackHandle = GCHandle.Alloc(hwnd);

            // The context pointer is the GCHandle that wraps hwnd, and GCHandle.FromIntPtr turns
            // it back into the boxed handle. If registration fails, its code is returned even
            // though _initialized is already true.
            ret = F40Api.fiAPI_RegisterCallbackFn(callback, GCHandle.ToIntPtr(_callbackHandle));
            Logger.LogIfError(ret, "fiAPI_RegisterCallbackFn");
        }

        return ret;
    }

    /// <summary>Frees the SDK.</summary>
    public uint Exit()
    {
        Logger.Log("Uninitialize SDK");
        var ret = F40Api.fiAPI_Exit();
        Logger.LogIfError(ret, "fiAPI_Exit");
        // The flag is cleared whatever fiAPI_Exit returns. The IsAllocated check makes a repeated
        // Exit, or an Exit after a failed Initialize, skip the Free.
        _initialized = false;
        if (_callbackHandle.IsAllocated)
        {
            _callbackHandle.Free();
        }
        return ret;
    }

    /// <summary>
    /// Enumerates up to 6 devices on a background task and raises DevicesEnumerated with the results.
    /// </summary>
    public void EnumerateDevices()
    {
        // The method returns at once, and DevicesEnumerated is raised on a thread-pool thread.
        // Subscribers that touch WPF objects must dispatch to the UI thread.
        _ = Task.Run(() =>
        {
            Logger.Log("Enumerating devices...");
            var arr = new F40Api.CAMERA_INFO_TS[6];
            int actual = 0;
            // The buffer and the capacity argument are both 6, and actual receives the number of
            // entries filled.
            uint ret = F40Api.fiAPI_EnumerateDevices(arr, 6, ref actual);
            Logger.LogIfError(ret, "fiAPI_EnumerateDevices");

            if (ret == 0) Logger.Log($"Found {actual} device(s)");

            var list = new List<DeviceItem>();
            // The list is built from actual even when ret is nonzero. A failed call that leaves
            // actual at 0 still raises the event, with an empty list.
            for (int i = 0; i < actual; i++)
                list.Add(DeviceItem.FromCameraInfo(arr[i]));

            DevicesEnumerated?.Invoke(this, list);
        });
    }


    /// <summary>Sets the active device by ID.</summary>
    public uint SetActiveDevice(byte devId)
    {
        Logger.Log($"Set [Dev {devId}] as active device");
        var ret = F40Api.fiAPI_SetActiveDevice(devId);
        Logger.LogIfError(ret, "fiAPI_SetActiveDevice");
        return ret;
    }

    public void ApplyLogSettings(bool enabled, uint level, uint media)
    {
        // Unlike Initialize, these calls neither log nor return their result codes.
        F40Api.fiAPI_EnableLog(enabled ? 1u : 0u);
        F40Api.fiAPI_SetLogLevel(level);
        // A media value of 0 leaves the log media setting as it was.
        if (media != 0u)
        {
            var logFile = _captureSettings.LogFileFolder + System.IO.Path.DirectorySeparatorChar + "apiSampleApp.log";
            F40Api.fiAPI_SetLogMedia(media, logFile, true, false, 2 * 1024 * 1024, false);
        }
    }

    public void SetLogFolder(string folder)
    {
        // A null or empty folder is ignored, and no SDK call is made.
        if (!string.IsNullOrEmpty(folder))
        {
            F40Api.fiAPI_SetLogFileFolder(folder);
            var logFile = _captureSettings.LogFileFolder + System.IO.Path.DirectorySeparatorChar + "apiSampleApp.log";
            F40Api.fiAPI_SetLogMedia((uint)_captureSettings.LogMedia, logFile, true, false, 2 * 1024 * 1024, false);
        }
    }

    public void SetCorrectionFolder(string folder)
    {
        if (!string.IsNullOrEmpty(folder))
            F40Api.fiAPI_SetCorrectionFileFolder(folder);
    }

    public void Dispose()
    {
        // Exit runs only after a successful Initialize and before any Exit has cleared the flag.
        if (_initialized) Exit();
    }
}
