/*
 * Plain auto-property containers for the persisted configuration, which SettingsManager turns from
 * an AppSettings tree into JSON and back. Each property has an initializer or the type default. A
 * new object, or one read from JSON that omits a key, therefore carries these values.
 */
using System;
using System.IO;

namespace F40Shared
{
    internal class AppSettings
    {
        public CaptureSettings Capture { get; set; } = new CaptureSettings();
        public XraySettings Xray { get; set; } = new XraySettings();
    }

    internal class CaptureSettings
    {
        // Folders
        public string CorrectionFileFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Correction");
        /// <summary>
        /// Each folder default is computed per instance as a subfolder of the program base
        /// directory, such as &lt;base&gt;\Log.
        /// </summary>
        public string LogFileFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
        public string ImageFileFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");

        // SDK log: on, level 3 (Info), media bit 0 debug window, bit 1 file
        public int EnableLog { get; set; } = 1;
        public int LogLevel { get; set; } = 3;
        /// <summary>
        /// These are bit flags: the default 1 selects only the debug window, and 3 would add the
        /// file.
        /// </summary>
        public int LogMedia { get; set; } = 1;

        // Sequence
        public int NumFrame { get; set; } = 1;
        /// <summary>
        /// Unset sequence values default to 0 or false; the names mirror SEQUENCE_SETTINGS_TS
        /// members, which are uint there.
        /// </summary>
        public int Delay1 { get; set; }
        public int Delay2 { get; set; }
        public int TrigThres { get; set; }
        public int HitThres { get; set; }
        public int BufSize { get; set; }
        public int ExpUncertainty { get; set; }
        public int TriggerType { get; set; }
        public int IntType { get; set; }
        public int LightSource { get; set; }
        public int FireType { get; set; }
        public bool AppBuf { get; set; }
        public bool SaveImage { get; set; }
        public int FileType { get; set; }

        // Device
        public int IntTime { get; set; } = 100;
        public int CapMode { get; set; }
        public int GainMode { get; set; }
        public int BinMode { get; set; }
        public double WarnThres { get; set; } = 50.0;
        public double ErrorThres { get; set; } = 60.0;
        public bool MedianFilter { get; set; }
        public bool DirectHit { get; set; }
        public bool Dlc { get; set; }
    }
}
