/*
 * Holds the editable capture settings for one detector and exposes them as change-notifying
 * properties for data binding. It loads them from the shared application settings, and on apply it
 * sends a subset to the device API and writes all of them back to the settings. Load copies stored
 * values straight into the backing fields, raises one change notice per property, then calls
 * SetTrigger. SetTrigger rebuilds the light-source and fire-sequence lists and the enabled flags
 * from the current trigger type and light source. Changing TriggerTypeIndex or LightSourceIndex
 * through their setters reruns SetTrigger, and a flag stops it from re-entering itself while it
 * rebuilds.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using F40Shared;

namespace F40Demo.ViewModels
{
    internal class CaptureSettingsViewModel : INotifyPropertyChanged
    {
        private readonly DeviceItem _device;
        private readonly AppSettings _appSettings;

        /// <summary>
        /// Set only while SetTrigger runs. A nested call, reached through a property setter or a
        /// change handler, returns at once instead of clearing the lists a second time.
        /// </summary>
        private bool _updatingTrigger;

        private int    _numFrame;
        private int    _delay1;
        private int    _delay2;
        private int    _intTime;
        private int    _trigThres;
        private int    _hitThres;
        private double _warnThres;
        private double _errorThres;
        private int    _bufSize;
        private int    _expUncertainty;
        private int    _triggerTypeIdx;
        private int    _intTypeIdx;
        private int    _lightSourceIdx;
        private int    _fireTypeIdx;
        private int    _captureModeIdx;
        private bool   _highGain;
        private bool   _binning2x2;
        private int    _fileTypeIdx;
        private bool   _saveImage;
        private bool   _mfOn;
        private bool   _dhOn;
        private bool   _dlcOn;
        private bool   _appBuf;
        private int    _fireSeqIdx;

        public int IntegrationTime { get => _intTime; set { _intTime = value; OnPropertyChanged(nameof(IntegrationTime)); } }
        public int CaptureModeIndex { get => _captureModeIdx; set { _captureModeIdx = value; OnPropertyChanged(nameof(CaptureModeIndex)); } }
        /// <summary>
        /// HighGain and LowGain share the single _highGain field, so setting either one notifies
        /// both and keeps a pair of bound options mutually exclusive.
        /// </summary>
        public bool HighGain { get => _highGain; set { _highGain = value; OnPropertyChanged(nameof(HighGain)); OnPropertyChanged(nameof(LowGain)); } }
        public bool LowGain { get => !_highGain; set { _highGain = !value; OnPropertyChanged(nameof(LowGain)); OnPropertyChanged(nameof(HighGain)); } }
        /// <summary>
        /// Same pairing as the gain pair: Binning1x1 is the inverse of _binning2x2, and setting
        /// either notifies both.
        /// </summary>
        public bool Binning2x2 { get => _binning2x2; set { _binning2x2 = value; OnPropertyChanged(nameof(Binning2x2)); OnPropertyChanged(nameof(Binning1x1)); } }
        public bool Binning1x1 { get => !_binning2x2; set { _binning2x2 = !value; OnPropertyChanged(nameof(Binning1x1)); OnPropertyChanged(nameof(Binning2x2)); } }
        public bool DlcOn { get => _dlcOn; set { _dlcOn = value; OnPropertyChanged(nameof(DlcOn)); } }
        public bool MedianFilterOn { get => _mfOn; set { _mfOn = value; OnPropertyChanged(nameof(MedianFilterOn)); } }
        public bool DirectHitOn { get => _dhOn; set { _dhOn = value; OnPropertyChanged(nameof(DirectHitOn)); } }
        public int NumFrame { get => _numFrame; set { _numFrame = value; OnPropertyChanged(nameof(NumFrame)); } }
        public int Delay1 { get => _delay1; set { _delay1 = value; OnPropertyChanged(nameof(Delay1)); } }
        public int Delay2 { get => _delay2; set { _delay2 = value; OnPropertyChanged(nameof(Delay2)); } }
        public int TrigThres { get => _trigThres; set { _trigThres = value; OnPropertyChanged(nameof(TrigThres)); } }
        public int HitThres { get => _hitThres; set { _hitThres = value; OnPropertyChanged(nameof(HitThres)); } }
        public double WarnThres { get => _warnThres; set { _warnThres = value; OnPropertyChanged(nameof(WarnThres)); } }
        public double ErrorThres { get => _errorThres; set { _errorThres = value; OnPropertyChanged(nameof(ErrorThres)); } }

        public int  BufSize         { get => _bufSize;         set { _bufSize         = value; OnPropertyChanged(nameof(BufSize));         } }
        public int  ExpUncertainty  { get => _expUncertainty;  set { _expUncertainty  = value; OnPropertyChanged(nameof(ExpUncertainty));  } }
        public int  FileTypeIndex   { get => _fileTypeIdx;     set { _fileTypeIdx     = value; OnPropertyChanged(nameof(FileTypeIndex));   } }
        public bool SaveImage       { get => _saveImage;       set { _saveImage       = value; OnPropertyChanged(nameof(SaveImage));       } }
        /// <summary>
        /// Changing AppBuf also notifies IsBufSizeEnabled, because that property is read straight
        /// from _appBuf and has no setter of its own.
        /// </summary>
        public bool AppBuf          { get => _appBuf;          set { _appBuf          = value; OnPropertyChanged(nameof(AppBuf));
                                                                                               OnPropertyChanged(nameof(IsBufSizeEnabled)); } }
        public bool IsBufSizeEnabled => _appBuf;

        public int TriggerTypeIndex
        {
            get => _triggerTypeIdx;
            set
            {
                // Reselecting the same trigger type returns early, so the light-source and
                // fire-sequence lists are not cleared and rebuilt when nothing changed.
                if (_triggerTypeIdx == value)
                    return;

                _triggerTypeIdx = value;
                OnPropertyChanged(nameof(TriggerTypeIndex));
                SetTrigger();
            }
        }

        public int IntTypeIndex     { get => _intTypeIdx;      set { _intTypeIdx      = value; OnPropertyChanged(nameof(IntTypeIndex));      } }
        public int LightSourceIndex
        {
            get => _lightSourceIdx;
            set
            {
                // A new light source can change which fire sequences are offered and which fields
                // are enabled, so an actual change reruns SetTrigger.
                if (_lightSourceIdx == value)
                    return;

                _lightSourceIdx = value;
                OnPropertyChanged(nameof(LightSourceIndex));
                SetTrigger();
            }
        }
        public int FireTypeIndex    { get => _fireTypeIdx;     set { _fireTypeIdx     = value; OnPropertyChanged(nameof(FireTypeIndex));     } }

        public ObservableCollection<string> LightSources { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> FireSequences { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Not loaded from or saved to the settings; SetTrigger sets it back to 0 whenever the
        /// sequence list is rebuilt.
        /// </summary>
        public int FireSeqIndex
        {
            get => _fireSeqIdx;
            set
            {
                _fireSeqIdx = value;
                OnPropertyChanged(nameof(FireSeqIndex));
            }
        }

        /// <summary>
        /// Apply sends CaptureModeIndex unchanged as the mode number, so this order fixes the
        /// numbers: Raw is 0, Corrected 1, and the two test patterns 2 and 3.
        /// </summary>
        public string[] CaptureModes { get; } =
        {
            "Raw",
            "Corrected",
            "Test Pattern 1",
            "Test Pattern 2"
        };

        /// <summary>
        /// FileTypeIndex indexes this array; Apply only stores it in the settings and does not send
        /// it to the device.
        /// </summary>
        public string[] FileTypes { get; } =
        {
            "FLF",
            "TIFF",
            "Teradyne",
            "RAW"
        };

        public RelayCommand ApplyCommand  { get; }
        public RelayCommand ReloadCommand { get; }

        public CaptureSettingsViewModel(DeviceItem device, AppSettings appSettings)
        {
            _device      = device;
            _appSettings = appSettings;

            // Both commands can run only when a device was supplied. With a null device the view
            // still shows the values loaded from the settings.
            ApplyCommand  = new RelayCommand(Apply,  () => _device != null);
            // Reload reruns Load, which discards any edits not yet applied and puts back the last
            // stored values.
            ReloadCommand = new RelayCommand(Load,   () => _device != null);

            Load();
        }

        /// <summary>
        /// Writes the backing fields directly instead of using the setters, so the TriggerTypeIndex
        /// and LightSourceIndex setters do not each rebuild the lists partway through loading.
        /// SetTrigger then runs once at the end with all values in place. When _appSettings is null
        /// the fields keep their current values (zero and false on first construction), and every
        /// property is still notified.
        /// </summary>
        private void Load()
        {
            if (_appSettings != null)
            {
                var cs = _appSettings.Capture;
                _numFrame        = cs.NumFrame;
                _delay1          = cs.Delay1;
                _delay2          = cs.Delay2;
                _intTime         = cs.IntTime;
                _trigThres       = cs.TrigThres;
                _hitThres        = cs.HitThres;
                _warnThres       = cs.WarnThres;
                _errorThres      = cs.ErrorThres;
                _bufSize         = cs.BufSize;
                _expUncertainty  = cs.ExpUncertainty;
                _triggerTypeIdx  = cs.TriggerType;
                _intTypeIdx      = cs.IntType;
                _lightSourceIdx  = cs.LightSource;
                _fireTypeIdx     = cs.FireType;
                _captureModeIdx  = cs.CapMode;
                // Only a stored value of 1 means high gain or 2x2 binning. Any other number loads
                // as low gain or 1x1 binning, and Apply writes back only 1 or 0.
                _highGain        = cs.GainMode == 1;
                _binning2x2      = cs.BinMode  == 1;
                _fileTypeIdx     = cs.FileType;
                _saveImage       = cs.SaveImage;
                _mfOn            = cs.MedianFilter;
                _dhOn            = cs.DirectHit;
                _dlcOn           = cs.Dlc;
                _appBuf          = cs.AppBuf;
            }

            // One notice per property so bound controls read the new field values. The enabled
            // flags and both lists are refreshed by SetTrigger below.
            OnPropertyChanged(nameof(NumFrame));
            OnPropertyChanged(nameof(Delay1));
            OnPropertyChanged(nameof(Delay2));
            OnPropertyChanged(nameof(TrigThres));
            OnPropertyChanged(nameof(HitThres));
            OnPropertyChanged(nameof(WarnThres));
            OnPropertyChanged(nameof(ErrorThres));
            OnPropertyChanged(nameof(BufSize));
            OnPropertyChanged(nameof(ExpUncertainty));
            OnPropertyChanged(nameof(TriggerTypeIndex));
            OnPropertyChanged(nameof(IntTypeIndex));
            OnPropertyChanged(nameof(LightSourceIndex));
            OnPropertyChanged(nameof(FireTypeIndex));
            OnPropertyChanged(nameof(FileTypeIndex));
            OnPropertyChanged(nameof(SaveImage));
            OnPropertyChanged(nameof(AppBuf));
            OnPropertyChanged(nameof(IsBufSizeEnabled));
            OnPropertyChanged(nameof(IntegrationTime));
            OnPropertyChanged(nameof(CaptureModeIndex));
            OnPropertyChanged(nameof(HighGain));
            OnPropertyChanged(nameof(LowGain));
            OnPropertyChanged(nameof(Binning2x2));
            OnPropertyChanged(nameof(Binning1x1));
            OnPropertyChanged(nameof(DlcOn));
            OnPropertyChanged(nameof(MedianFilterOn));
            OnPropertyChanged(nameof(DirectHitOn));

            // Runs after the fields are set so it sees the loaded trigger type and light source.
            // It may then correct the light-source, integration-type and fire-type indexes to fit
            // them.
            SetTrigger();
        }

        private bool _isDelay1Enabled;
        public bool IsDelay1Enabled
        {
            get => _isDelay1Enabled;
            private set { _isDelay1Enabled = value; OnPropertyChanged(nameof(IsDelay1Enabled)); }
        }

        private bool _isDelay2Enabled;
        public bool IsDelay2Enabled
        {
            get => _isDelay2Enabled;
            private set { _isDelay2Enabled = value; OnPropertyChanged(nameof(IsDelay2Enabled)); }
        }

        private bool _isIntTypeEnabled;
        public bool IsIntTypeEnabled
        {
            get => _isIntTypeEnabled;
            private set { _isIntTypeEnabled = value; OnPropertyChanged(nameof(IsIntTypeEnabled)); }
        }

        private bool _isFireTypeEnabled;
        public bool IsFireTypeEnabled
        {
            get => _isFireTypeEnabled;
            private set { _isFireTypeEnabled = value; OnPropertyChanged(nameof(IsFireTypeEnabled)); }
        }

        /// <summary>
        /// Derives what the trigger and light-source choices allow. Trigger index 0 is internal, 1
        /// is strobe and any other index is FPGA driven; light-source index 1 is the x-ray source.
        /// Each branch fills FireSequences, forces the integration-type and fire-type indexes to 0
        /// where those choices are disabled, and sets the delay and type enabled flags. The
        /// threshold fields are enabled only for strobe.
        /// </summary>
        private void SetTrigger()
        {
            if (_updatingTrigger) return;
            _updatingTrigger = true;
            try
            {
                // The indexes are copied before the lists are cleared, so a write to
                // LightSourceIndex raised during the rebuild cannot change the outcome; the copy
                // is what gets stored afterwards.
                int trigIdx = _triggerTypeIdx;
                int lightIdx = _lightSourceIdx;

                // Rebuild light sources
                LightSources.Clear();
                LightSources.Add("Room / External Light");
                // With trigger index 2 only the room-light entry is offered, so the list then has
                // one item.
                if (trigIdx != 2)
                    LightSources.Add("Calvilin X-Ray");

                // Clamps a light index the new list cannot hold. For example, trigger index 2 with
                // light source 1 gives a one-item list, so the index becomes 0 and no x-ray branch
                // is taken.
                if (lightIdx < 0 || lightIdx >= LightSources.Count)
                    lightIdx = 0;

                _lightSourceIdx = lightIdx;
                OnPropertyChanged(nameof(LightSourceIndex));

                bool strobe = trigIdx == 1;
                bool internalTrigger = trigIdx == 0;
                bool xrayLight = lightIdx == 1;

                FireSequences.Clear();

                // Internal trigger: with x-ray, both delays and the integration type are usable
                // and two firing orders are offered. With room light nothing is adjustable and the
                // integration type is reset to 0. In both cases the fire type is fixed at 0 and
                // disabled.
                if (internalTrigger)
                {
                    if (xrayLight)
                    {
                        FireSequences.Add("App sends trigger + Delay1 + App fires x-ray + Delay2");
                        FireSequences.Add("App fires x-ray + Delay1 + App sends trigger + Delay2");

                        IsIntTypeEnabled = true;
                        IsDelay1Enabled  = true;
                        IsDelay2Enabled  = true;
                    }
                    else
                    {
                        FireSequences.Add("API sends trigger internally");

                        _intTypeIdx = 0;
                        OnPropertyChanged(nameof(IntTypeIndex));

                        IsIntTypeEnabled = false;
                        IsDelay1Enabled  = false;
                        IsDelay2Enabled  = false;
                    }

                    _fireTypeIdx = 0;
                    OnPropertyChanged(nameof(FireTypeIndex));
                    IsFireTypeEnabled = false;
                }
                else if (strobe)
                {
                    // Strobe with x-ray keeps the current integration and fire types and enables
                    // them together with Delay1. Strobe with room light resets both types to 0 and
                    // disables them.
                    if (xrayLight)
                    {
                        FireSequences.Add("App fires x-ray + Delay1");
                        IsIntTypeEnabled = true;
                        IsFireTypeEnabled = true;
                        IsDelay1Enabled  = true;
                    }
                    else
                    {
                        FireSequences.Add("Externally fired light source");

                        _intTypeIdx  = 0;
                        _fireTypeIdx = 0;
                        OnPropertyChanged(nameof(IntTypeIndex));
                        OnPropertyChanged(nameof(FireTypeIndex));

                        IsIntTypeEnabled  = false;
                        IsFireTypeEnabled = false;
                        IsDelay1Enabled   = false;
                    }

                    // Delay2 is never enabled under strobe, whichever light source is chosen.
                    IsDelay2Enabled = false;
                }
                else // FPGA driven
                {
                    // Any trigger index other than 0 or 1 lands here, and every option field is
                    // reset or disabled.
                    FireSequences.Add("FPGA sends trigger internally");

                    _intTypeIdx  = 0;
                    _fireTypeIdx = 0;
                    OnPropertyChanged(nameof(IntTypeIndex));
                    OnPropertyChanged(nameof(FireTypeIndex));

                    IsIntTypeEnabled  = false;
                    IsFireTypeEnabled = false;
                    IsDelay1Enabled   = false;
                    IsDelay2Enabled   = false;
                }

                // The fire-sequence list was just rebuilt, so the selection always restarts at its
                // first entry.
                _fireSeqIdx = 0;
                OnPropertyChanged(nameof(FireSeqIndex));

                // Trigger and hit thresholds are editable only with strobe triggering, whatever
                // the light source.
                IsTrigThresEnabled = strobe;
                IsHitThresEnabled  = strobe;
            }
            finally
            {
                // Cleared in finally so that an exception during the rebuild does not leave
                // SetTrigger permanently blocked.
                _updatingTrigger = false;
            }
        }

        private bool _isTrigThresEnabled;
        public bool IsTrigThresEnabled
        {
            get => _isTrigThresEnabled;
            private set { _isTrigThresEnabled = value; OnPropertyChanged(nameof(IsTrigThresEnabled)); }
        }

        private bool _isHitThresEnabled;
        public bool IsHitThresEnabled
        {
            get => _isHitThresEnabled;
            private set { _isHitThresEnabled = value; OnPropertyChanged(nameof(IsHitThresEnabled)); }
        }

        /// <summary>
        /// Sends integration time, capture mode, gain, binning, line correction, median filter,
        /// direct hit and the temperature thresholds to the device with this DeviceId. It then
        /// copies every setting into the shared settings object, including those not sent, such as
        /// frame count, delays, trigger fields and file type. Gain and binning are sent and stored
        /// as 1 or 0.
        /// </summary>
        private void Apply()
        {
            if (_device == null) return;
            byte id = _device.DeviceId;
            F40Api.fiAPI_SetIntegrationTime(id, (uint)IntegrationTime);
            F40Api.fiAPI_SetCaptureMode(id, (uint)CaptureModeIndex);
            F40Api.fiAPI_SetGainMode(id, (uint)(HighGain ? 1 : 0));
            F40Api.fiAPI_SetBinningMode(id, (uint)(Binning2x2 ? 1 : 0));
            F40Api.fiAPI_SetDynamicLineCorrection(id, DlcOn);
            F40Api.fiAPI_SetMedianFilter(id, MedianFilterOn);
            F40Api.fiAPI_SetDirectHit(id, DirectHitOn);
            F40Api.fiAPI_SetDeviceTemperatureThres(id, WarnThres, ErrorThres);

            // Without an application settings object the values still reach the device but are not
            // kept. FireSeqIndex is not stored in either case.
            if (_appSettings != null)
            {
                var cs = _appSettings.Capture;
                cs.NumFrame       = NumFrame;
                cs.Delay1         = Delay1;
                cs.Delay2         = Delay2;
                cs.IntTime        = IntegrationTime;
                cs.TrigThres      = TrigThres;
                cs.HitThres       = HitThres;
                cs.WarnThres      = WarnThres;
                cs.ErrorThres     = ErrorThres;
                cs.BufSize        = BufSize;
                cs.ExpUncertainty = ExpUncertainty;
                cs.TriggerType    = TriggerTypeIndex;
                cs.IntType        = IntTypeIndex;
                cs.LightSource    = LightSourceIndex;
                cs.FireType       = FireTypeIndex;
                cs.CapMode        = CaptureModeIndex;
                cs.GainMode       = HighGain ? 1 : 0;
                cs.BinMode        = Binning2x2 ? 1 : 0;
                cs.FileType       = FileTypeIndex;
                cs.SaveImage      = SaveImage;
                cs.MedianFilter   = MedianFilterOn;
                cs.DirectHit      = DirectHitOn;
                cs.Dlc            = DlcOn;
                cs.AppBuf         = AppBuf;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
