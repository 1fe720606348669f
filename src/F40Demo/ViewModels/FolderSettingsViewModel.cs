/*
 * Lets the user edit the log, correction-file and image folders, each with a folder picker. On
 * apply it stores all three in the capture settings and passes the log and correction folders to
 * the device service. Values are read from the settings once in the constructor, which
 * dereferences captureSettings, so it must not be null.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using F40Demo.Services;
using F40Shared;

namespace F40Demo.ViewModels
{
    internal class FolderSettingsViewModel : INotifyPropertyChanged
    {
        private readonly DeviceService   _deviceSvc;
        private readonly CaptureSettings _captureSettings;

        private string _logFolder  = "";
        private string _corrFolder = "";
        private string _imgFolder  = "";

        public string LogFolder     { get => _logFolder;   set { _logFolder   = value; OnPropertyChanged(nameof(LogFolder));  } }
        public string CorrFolder    { get => _corrFolder;  set { _corrFolder  = value; OnPropertyChanged(nameof(CorrFolder)); } }
        public string ImageFolder   { get => _imgFolder;   set { _imgFolder   = value; OnPropertyChanged(nameof(ImageFolder)); } }

        public RelayCommand ApplyCommand        { get; }
        public RelayCommand BrowseLogFolderCmd  { get; }
        public RelayCommand BrowseCorrFolderCmd { get; }
        public RelayCommand BrowseImageFolderCmd{ get; }

        public FolderSettingsViewModel(DeviceService svc, CaptureSettings captureSettings)
        {
            _deviceSvc       = svc;
            _captureSettings = captureSettings;

            LogFolder   = _captureSettings.LogFileFolder;
            CorrFolder  = _captureSettings.CorrectionFileFolder;
            ImageFolder = _captureSettings.ImageFileFolder;

            ApplyCommand         = new RelayCommand(Apply);
            // Each browse command passes the current path and a setter, so the picked folder goes
            // through the property and raises its change notice.
            BrowseLogFolderCmd   = new RelayCommand(() => BrowseFolder(LogFolder,   p => LogFolder   = p));
            BrowseCorrFolderCmd  = new RelayCommand(() => BrowseFolder(CorrFolder,  p => CorrFolder  = p));
            BrowseImageFolderCmd = new RelayCommand(() => BrowseFolder(ImageFolder, p => ImageFolder = p));
        }

        private void Apply()
        {
            _captureSettings.LogFileFolder        = LogFolder;
            _captureSettings.CorrectionFileFolder = CorrFolder;
            _captureSettings.ImageFileFolder  = ImageFolder;

            // The image folder is only stored in the settings; the service receives just the log
            // and correction folders.
            _deviceSvc.SetLogFolder(LogFolder);
            _deviceSvc.SetCorrectionFolder(CorrFolder);
        }

        /// <summary>
        /// Preselects the current path only when it exists on disk. The setter runs only on OK, so
        /// cancelling leaves the value unchanged.
        /// </summary>
        private void BrowseFolder(string initialFolder, Action<string> setter)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                if (System.IO.Directory.Exists(initialFolder))
                    dlg.SelectedPath = initialFolder;

                if (dlg.ShowDialog() == DialogResult.OK)
                    setter(dlg.SelectedPath);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
