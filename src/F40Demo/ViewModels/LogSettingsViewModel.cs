/*
 * Edits the logging options (on or off, level and output targets), loading them from the capture
 * settings in the constructor. On apply it stores them back and passes them to the device service.
 * The output targets are kept as a bit mask in the settings and as two booleans in the view.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using F40Demo.Services;
using F40Shared;

namespace F40Demo.ViewModels
{
    internal class LogSettingsViewModel : INotifyPropertyChanged
    {
        private readonly DeviceService   _deviceSvc;
        private readonly CaptureSettings _captureSettings;

        /// <summary>
        /// These defaults apply only until the constructor overwrites them from the settings.
        /// </summary>
        private bool _logEnabled      = true;
        private int  _logLevelIdx     = 3; // Info
        private bool _toDebugWindow   = true;
        private bool _toFile          = false;

        public bool LogEnabled        { get => _logEnabled;    set { _logEnabled    = value; OnPropertyChanged(nameof(LogEnabled));    } }
        public int  LogLevelIndex     { get => _logLevelIdx;   set { _logLevelIdx   = value; OnPropertyChanged(nameof(LogLevelIndex));   } }
        public bool ToDebugWindow     { get => _toDebugWindow; set { _toDebugWindow = value; OnPropertyChanged(nameof(ToDebugWindow));  } }
        public bool ToFile            { get => _toFile;        set { _toFile        = value; OnPropertyChanged(nameof(ToFile));        } }

        public RelayCommand ApplyCommand     { get; }
        public RelayCommand BrowseFileCommand { get; }

        /// <summary>
        /// LogLevelIndex indexes this list and is passed unchanged as the level number, so 0 is
        /// Verbose and 6 is Fatal.
        /// </summary>
        public string[] LogLevels { get; } =
        {
            "Verbose",
            "Trace",
            "Debug",
            "Info",
            "Warn",
            "Error",
            "Fatal"
        };

        public LogSettingsViewModel(DeviceService svc, CaptureSettings captureSettings)
        {
            _deviceSvc       = svc;
            _captureSettings = captureSettings;

            // Only an EnableLog value of 1 counts as enabled. LogMedia bit value 1 selects the
            // debug window and bit value 2 a file, so a stored 3 turns both on.
            LogEnabled    = _captureSettings.EnableLog == 1;
            LogLevelIndex = _captureSettings.LogLevel;
            ToDebugWindow = (_captureSettings.LogMedia & 1) != 0;
            ToFile        = (_captureSettings.LogMedia & 2) != 0;

            ApplyCommand = new RelayCommand(Apply);
        }

        private void Apply()
        {
            _captureSettings.EnableLog     = LogEnabled ? 1 : 0;
            _captureSettings.LogLevel      = LogLevelIndex;
            // Rebuilds the mask from the two booleans: debug window only gives 1, file only gives
            // 2, both give 3 and neither gives 0.
            uint media = 0;
            if (ToDebugWindow) media |= 1;
            if (ToFile)        media |= 2;
            _captureSettings.LogMedia      = (int)media;

            _deviceSvc.ApplyLogSettings(LogEnabled, (uint)LogLevelIndex, media);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
