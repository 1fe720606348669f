/*
 * Settings screen view models. SettingsViewModel builds four child view models from one device,
 * the device service and the shared AppSettings. It listens to PropertyChanged on each child,
 * setting IsDirty on any change and tracking whether the X-ray light source is chosen.
 * ApplyAllCommand runs every child's ApplyCommand and then clears IsDirty. XRaySettingsViewModel
 * copies calibration values from XraySettings into bindable properties and writes them back only
 * when its Apply runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using F40Demo.Services;
using F40Shared;

namespace F40Demo.ViewModels
{
    /// <summary>
    /// Thin aggregator that owns all settings sub-VMs and a global Apply command.
    /// </summary>
    internal class SettingsViewModel : INotifyPropertyChanged
    {
        public CaptureSettingsViewModel CaptureSettings { get; }
        public LogSettingsViewModel LogSettings { get; }
        public FolderSettingsViewModel FolderSettings { get; }
        public XRaySettingsViewModel XRaySettings { get; }

        public RelayCommand ApplyAllCommand { get; }

        private bool _isDirty;
        public bool IsDirty
        {
            get => _isDirty;
            // Notifies only on an actual change, so further child edits after the first raise
            // nothing here.
            private set { if (_isDirty != value) { _isDirty = value; OnPropertyChanged(); } }
        }

        private bool _isXRaySelected;
        public bool IsXRaySelected
        {
            get => _isXRaySelected;
            // Same change-only notification, so repeated index updates to the same value stay
            // quiet.
            private set { if (_isXRaySelected != value) { _isXRaySelected = value; OnPropertyChanged(); } }
        }

        public SettingsViewModel(DeviceItem device, DeviceService deviceSvc, AppSettings appSettings)
        {
            // Capture receives the whole AppSettings, log and folder receive appSettings.Capture,
            // and X-ray receives appSettings.Xray.
            CaptureSettings = new CaptureSettingsViewModel(device, appSettings);
            LogSettings     = new LogSettingsViewModel(deviceSvc, appSettings.Capture);
            FolderSettings  = new FolderSettingsViewModel(deviceSvc, appSettings.Capture);
            XRaySettings    = new XRaySettingsViewModel(deviceSvc, appSettings.Xray);

            ApplyAllCommand = new RelayCommand(ExecuteApplyAll);

            // Handlers are attached after the children are built. The X-ray constructor's seeding
            // fires PropertyChanged before anyone listens, so a new screen starts with IsDirty
            // false.
            CaptureSettings.PropertyChanged += OnChildPropertyChanged;
            LogSettings.PropertyChanged     += OnChildPropertyChanged;
            FolderSettings.PropertyChanged  += OnChildPropertyChanged;
            XRaySettings.PropertyChanged    += OnChildPropertyChanged;

            // A LightSourceIndex of 1 is what makes IsXRaySelected true. It is computed once here
            // and then kept in step by OnChildPropertyChanged.
            IsXRaySelected = CaptureSettings.LightSourceIndex == 1;
        }

        private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the capture child's LightSourceIndex recomputes the flag. For example, a change
            // from 0 to 1 sets IsXRaySelected true and notifies.
            if (sender == CaptureSettings && e.PropertyName == nameof(CaptureSettings.LightSourceIndex))
                IsXRaySelected = CaptureSettings.LightSourceIndex == 1;

            IsDirty = true; // regardless of which child changed
        }

        private void ExecuteApplyAll()
        {
            // Children are applied in the order capture, log, folder, X-ray, and no result is
            // checked.
            CaptureSettings.ApplyCommand.Execute(null);
            LogSettings.ApplyCommand.Execute(null);
            FolderSettings.ApplyCommand.Execute(null);
            XRaySettings.ApplyCommand.Execute(null);
            // Clearing last means that any PropertyChanged raised by a child during its apply does
            // not leave the screen marked dirty.
            IsDirty = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // ── XRay calibration ─────────────────────────────────────────

    internal class XRaySettingsViewModel : INotifyPropertyChanged
    {
        private readonly DeviceService _deviceSvc;
        private readonly XraySettings  _xraySettings;

        /// <summary>
        /// Every setter below notifies on each assignment, even when the value is unchanged, so any
        /// set marks the parent dirty once it is subscribed.
        /// </summary>
        private double _g7maOf, _g7maSI, _gfixOf7ma, _g4maOf, _g4maSI, _gfixOf4ma;
        private int    _uGy, _kVp;

        public double G7maOf
        {
            get => _g7maOf;
            set { _g7maOf = value; OnPropertyChanged(); }
        }
        public double G7maSI
        {
            get => _g7maSI;
            set { _g7maSI = value; OnPropertyChanged(); }
        }
        public double GfixOf7ma
        {
            get => _gfixOf7ma;
            set { _gfixOf7ma = value; OnPropertyChanged(); }
        }
        public double G4maOf
        {
            get => _g4maOf;
            set { _g4maOf = value; OnPropertyChanged(); }
        }
        public double G4maSI
        {
            get => _g4maSI;
            set { _g4maSI = value; OnPropertyChanged(); }
        }
        public double GfixOf4ma
        {
            get => _gfixOf4ma;
            set { _gfixOf4ma = value; OnPropertyChanged(); }
        }
        public int UGy
        {
            get => _uGy;
            set { _uGy = value; OnPropertyChanged(); }
        }
        public int KVp
        {
            get => _kVp;
            set { _kVp = value; OnPropertyChanged(); }
        }

        public RelayCommand ApplyCommand { get; }

        /// <summary>
        /// Seeding copies the eight shared values into local fields, so edits stay local until
        /// Apply.
        /// </summary>
        public XRaySettingsViewModel(DeviceService svc, XraySettings xraySettings)
        {
            _deviceSvc     = svc;
            _xraySettings  = xraySettings;

            // Seed from shared settings
            G7maOf    = _xraySettings.G7maOf;
            G7maSI    = _xraySettings.G7maSI;
            GfixOf7ma = _xraySettings.GfixOf7ma;
            G4maOf    = _xraySettings.G4maOf;
            G4maSI    = _xraySettings.G4maSI;
            GfixOf4ma = _xraySettings.GfixOf4ma;
            UGy       = _xraySettings.UGy;
            KVp       = _xraySettings.KVp;

            ApplyCommand = new RelayCommand(Apply);
        }

        /// <summary>
        /// Writes all eight values back to the shared XraySettings. It makes no device-service call
        /// and raises no PropertyChanged.
        /// </summary>
        private void Apply()
        {
            _xraySettings.G7maOf    = G7maOf;
            _xraySettings.G7maSI    = G7maSI;
            _xraySettings.GfixOf7ma = GfixOf7ma;
            _xraySettings.G4maOf    = G4maOf;
            _xraySettings.G4maSI    = G4maSI;
            _xraySettings.GfixOf4ma = GfixOf4ma;
            _xraySettings.UGy       = UGy;
            _xraySettings.KVp       = KVp;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
