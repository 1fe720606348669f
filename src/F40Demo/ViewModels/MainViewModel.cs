/*
 * Connects a detector demo window to its device layer. DeviceService, Capture and Xray share one
 * AppSettings instance. Device lists arrive through DevicesEnumerated, native events through
 * HandleEventCallback, and window messages through HandleWndProcMessage. Each finished image goes
 * to a worker task, which optionally equalises it, hands it to the UI thread for a Gray16 bitmap
 * and histogram, and writes the raw frame to an MP4 file while recording. The window must
 * construct the view model, call Initialize once its handle exists, and call Shutdown at the end,
 * which also saves the settings. RelayCommand supplies the commands, whose enabled state is
 * refreshed by hand after each state change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using F40Shared;
using F40Demo.Services;
using F40Demo.Views;
using System.Windows.Threading;

namespace F40Demo.ViewModels
{
    /// <summary>
    /// Most members run on the UI thread. The body of OnImageReady runs on a thread-pool task, and
    /// OnMessageLogged may be raised from any thread, which is why _videoLock, _bitmapLock and the
    /// dispatcher marshalling exist.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        // ---- Services ---------------------------------------------------------
        private readonly DeviceService _deviceSvc;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Its RawBuffer is read by the worker task in OnImageReady, and in simulation mode it is
        /// also overwritten there from a TIFF file.
        /// </summary>
        private readonly Capture _capture;
        private readonly Xray _xray;
        /// <summary>
        /// Non-null only from a successful start in ExecuteRecord until StopRecordingIfActive
        /// disposes it. Every access outside ExecuteRecord happens under _videoLock.
        /// </summary>
        private NativeGrayscaleMp4Writer _videoWriter;
        /// <summary>
        /// Taken both by the frame write in OnImageReady and by StopRecordingIfActive, so a frame
        /// write cannot overlap Stop or Dispose of the writer.
        /// </summary>
        private readonly object _videoLock = new object();   // frames are written on a worker thread
        /// <summary>
        /// Holds the user's NumFrame while recording forces it to 0. It is restored on each failed
        /// start and in StopRecordingIfActive.
        /// </summary>
        private int _numFrameBeforeRecording;
        /// <summary>
        /// Started when a device is selected and stopped when the selection is cleared or on
        /// Shutdown.
        /// </summary>
        private DispatcherTimer _tempTimer;

        /// <summary>
        /// Kept in a field so the delegate handed to native code in Initialize stays referenced for
        /// the view model's lifetime; a delegate held only by unmanaged code can be collected by
        /// the garbage collector.
        /// </summary>
        private readonly F40Api.EventCallbackFn _callbackDelegate;

        // ---- Properties -------------------------------------------------------
        public ObservableCollection<DeviceItem> Devices { get; } = new ObservableCollection<DeviceItem>();
        /// <summary>
        /// Filled only on the UI thread by OnMessageLogged and emptied by ClearLogCommand.
        /// </summary>
        public ObservableCollection<LogEntry> LogEntries { get; } = new ObservableCollection<LogEntry>();

        /// <summary>
        /// Changed only in ExecuteCapture and ExecuteRecord when the selected device reports
        /// another size. At these defaults a 16-bit frame is 2758 × 3708 × 2 = 20,453,328 bytes.
        /// </summary>
        private int _width = 2758;   // updated from device after enumeration
        private int _height = 3708;   // updated from device after enumeration
        /// <summary>
        /// Guards replacing _bitmap in CreateOrResizeBitmap and writing pixels into it in
        /// UpdateBitmapFromGray16.
        /// </summary>
        private readonly object _bitmapLock = new object();

        private DeviceItem _selectedDevice;
        /// <summary>
        /// Selecting a device makes it the active device in DeviceService and starts temperature
        /// polling; clearing the selection stops the polling. The early return keeps an unchanged
        /// selection from re-activating the device.
        /// </summary>
        public DeviceItem SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (_selectedDevice == value) return;
                _selectedDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
                if (value != null)
                {
                    _deviceSvc.SetActiveDevice(value.DeviceId);
                    _tempTimer.Start();
                }
                else
                {
                    _tempTimer.Stop();
                }
                RaiseDeviceCommands();
                // Called at once so the temperature text changes with the selection instead of
                // waiting up to 30 seconds for the first tick. It shows N/A when the selection is
                // null.
                UpdateTemperature();
            }
        }

        private WriteableBitmap _bitmap;
        /// <summary>
        /// Exposes the same WriteableBitmap instance that WritePixels updates in place, so
        /// PropertyChanged for it is raised only when CreateOrResizeBitmap replaces the bitmap.
        /// </summary>
        public BitmapSource CapturedImage => _bitmap;

        private bool _hasCapturedImage = false;
        /// <summary>
        /// Cleared when a capture or recording starts or the bitmap is recreated, and set after the
        /// first frame is written into the bitmap.
        /// </summary>
        public bool HasCapturedImage
        {
            get => _hasCapturedImage;
            private set { if (_hasCapturedImage != value) { _hasCapturedImage = value; OnPropertyChanged(nameof(HasCapturedImage)); } }
        }

        private string _statusText = "Not initialized";
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the text does not change.
        /// </summary>
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(nameof(StatusText)); } }

        private bool _isInitialized = false;
        public bool IsInitialized { get => _isInitialized; private set { _isInitialized = value; OnPropertyChanged(nameof(IsInitialized)); } }

        private bool _isDeviceConnected;
        public bool IsDeviceConnected { get => _isDeviceConnected; private set { _isDeviceConnected = value; OnPropertyChanged(nameof(IsDeviceConnected)); } }

        private bool _isCapturing;
        public bool IsCapturing { get => _isCapturing; private set { _isCapturing = value; OnPropertyChanged(nameof(IsCapturing)); } }

        private bool _isRecording = false;
        public bool IsRecording { get => _isRecording; private set { _isRecording = value; OnPropertyChanged(nameof(IsRecording)); } }

        private string _temperature = "N/A";
        public string Temperature { get => _temperature; set { _temperature = value; OnPropertyChanged(nameof(Temperature)); } }

        private bool _isDarkTheme = true;
        /// <summary>
        /// Flipped only by ExecuteToggleTheme, after the resource dictionary has been swapped.
        /// </summary>
        public bool IsDarkTheme { get => _isDarkTheme; private set { _isDarkTheme = value; OnPropertyChanged(nameof(IsDarkTheme)); } }

        // ---- Commands ---------------------------------------------------------
        public RelayCommand CaptureCommand { get; }
        public RelayCommand RecordCommand { get; }
        public RelayCommand RefreshDevicesCommand { get; }
        public RelayCommand ShowDeviceInfoCommand { get; }
        public RelayCommand ShowSettingsCommand { get; }
        public RelayCommand FireXRayCommand { get; }
        public RelayCommand ClearLogCommand { get; }
        public RelayCommand ToggleThemeCommand { get; }
        // ---- Constructor ------------------------------------------------------
        public MainViewModel()
        {

            // Subscribed before anything else, so any message logged while the steps below run
            // already reaches LogEntries. The static event keeps this instance referenced.
            Logger.MessageLogged += OnMessageLogged;

            // Load settings before anything else — AppSettings is the single
            // source of truth for Capture options; all services receive it by reference.
            _appSettings = SettingsManager.Load();
            // Xray is built first because Capture takes it as a constructor argument.
            _xray    = new Xray(_appSettings);
            _capture = new Capture(_appSettings, _xray);
            _capture.ImageReady  += OnImageReady;
            _capture.ManualFire  += OnManualFire;
            // Converting the method group once here yields the single delegate instance that is
            // later passed to native code.
            _callbackDelegate  = HandleEventCallback;

            // ---- Device service ----
            _deviceSvc = new DeviceService(_appSettings.Capture);
            // The handler does not assume the UI thread; it marshals its work through the
            // dispatcher.
            _deviceSvc.DevicesEnumerated += OnDevicesEnumerated;

            // Pre-allocate the display bitmap and the processed grayscale buffer
            CreateOrResizeBitmap(_width, _height);
            // Sized for the default dimensions; reallocated together with the bitmap when a device
            // with another size starts capturing.
            _gray16Processed = new byte[_width * _height * 2];

            // ---- Register commands ----
            CaptureCommand = new RelayCommand(ExecuteCapture,
                () => IsInitialized && SelectedDevice != null && !IsRecording);
            // Stays enabled during a recording so the same command can stop it. Starting a
            // recording requires that no capture is running. CaptureCommand above is disabled
            // while recording, so the two capture paths never run at once.
            RecordCommand = new RelayCommand(ExecuteRecord,
                () => SelectedDevice != null && (IsRecording || !IsCapturing));
            RefreshDevicesCommand = new RelayCommand(ExecuteRefreshDevices,
                () => IsInitialized);
            ShowDeviceInfoCommand = new RelayCommand(ExecuteShowDeviceInfo,
                () => SelectedDevice != null && !IsCapturing);
            ShowSettingsCommand   = new RelayCommand(ExecuteShowSettings,
                () => SelectedDevice != null && !IsCapturing);
            // Enabled only after OnManualFire sets IsManualFire, and disabled again after a
            // successful fire or an abort.
            FireXRayCommand       = new RelayCommand(ExecuteFireXRay,
                () => SelectedDevice != null && IsManualFire);
            // Has no CanExecute delegate, so RelayCommand always reports it as executable.
            ClearLogCommand       = new RelayCommand(() => LogEntries.Clear());
            ToggleThemeCommand    = new RelayCommand(ExecuteToggleTheme);

            // Sync initial trigger type from config
            _triggerTypeIndex = _appSettings.Capture.TriggerType;

            // Poll device temperature every 30 seconds while a device is selected
            _tempTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // A DispatcherTimer created without an explicit dispatcher uses the current thread's
            // dispatcher, so ticks arrive on the thread that ran this constructor.
            _tempTimer.Tick += OnTempTick;
        }

        /// <summary>
        /// Adds the entry directly when already on the UI thread, which keeps messages in order.
        /// Otherwise it queues the add, because a bound ObservableCollection must be changed on its
        /// dispatcher thread.
        /// </summary>
        private void OnMessageLogged(string message, LogType type)
        {
            var entry = new LogEntry(message, type);

            if (Application.Current.Dispatcher.CheckAccess())
            {
                LogEntries.Add(entry);
            }
            else
            {
                // BeginInvoke queues the add without waiting, so the logging thread is not blocked
                // by the UI.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => LogEntries.Add(entry)));
            }
        }

        /// <summary>Called by MainWindow with the HWND after it has been created.</summary>
        public void Initialize(IntPtr hwnd)
        {
            // The window handle is the target for the device notifications that
            // HandleWndProcMessage processes. A result of 0 is taken as success.
            uint res = _deviceSvc.Initialize(hwnd, _callbackDelegate,true);
            IsInitialized = res == 0;

            StatusText = IsInitialized
                ? "Initialized — enumerating devices..."
                : "Init failed: " + Logger.GetErrorName(res);

            // Enumeration is asynchronous; results come back through DevicesEnumerated.
            if (IsInitialized)
                _deviceSvc.EnumerateDevices();

            RaiseAllCommands();
        }

        /// <summary>
        /// Order matters. The recording is finalised and NumFrame restored first, so the saved
        /// settings never keep the temporary 0. The timer stops before the device service exits, so
        /// no tick calls the device API afterwards. The settings are saved last.
        /// </summary>
        public void Shutdown()
        {
            StopRecordingIfActive();
            _tempTimer.Stop();
            _deviceSvc.Exit();
            _deviceSvc.Dispose();
            IsInitialized = false;
            StatusText = "Shut down";
            SettingsManager.Save(_appSettings);
        }

        private void OnTempTick(object sender, EventArgs e)
        {
            UpdateTemperature();
        }

        /// <summary>
        /// Queries the native API synchronously on the UI thread. On success a reading of 36.54
        /// becomes "36.5 °C"; on failure only an error is logged and the previous text stays.
        /// </summary>
        private void UpdateTemperature()
        {
            if (SelectedDevice == null)
            {
                Temperature = "N/A";
                return;
            }

            double temp = 0;
            uint res = F40Api.fiAPI_GetDeviceTemperature(SelectedDevice.DeviceId, ref temp, 0);
            if (res == 0)
            {
                Temperature = string.Format("{0:F1} °C", temp);
            }
            else
            {
                Logger.Log("Failed to get device temperature", LogType.Error);
            }
        }

        /// <summary>
        /// Replaces the whole list on the UI thread. The first device is picked only when nothing
        /// is selected yet, so an existing selection is left as it is. The field is tested here,
        /// while the assignment goes through the property so that activation and polling start.
        /// </summary>
        private void OnDevicesEnumerated(object sender, System.Collections.Generic.List<DeviceItem> devices)
        {
            // Marshal onto WPF UI thread
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                Devices.Clear();
                foreach (var d in devices)
                    Devices.Add(d);

                // Connected if at least one device is found
                IsDeviceConnected = Devices.Count > 0;

                if (Devices.Count > 0 && _selectedDevice == null)
                    SelectedDevice = Devices[0];

                StatusText = Devices.Count == 0
                    ? "No devices found"
                    : $"{Devices.Count} device(s) ready";

                RaiseAllCommands();
            }));
        }

        /// <summary>
        /// Runs the processing on a thread-pool task so the code raising ImageReady is not held up.
        /// The stages are: optional simulated input, then equalisation or a plain copy into
        /// _gray16Processed, then a UI update, then the video write. The video always receives the
        /// raw buffer, not the equalised one.
        /// </summary>
        private void OnImageReady()
        {
            Task.Run(() =>
            {
                if (RunSimulation)
                {
                    // Capture mode 1 loads the corrected sample image; every other mode loads the
                    // raw sample. Both are read from the application's base directory.
                    string referenceProcessedFile = (_appSettings.Capture.CapMode == 1) ?
                           @"sample_corrected.tif" : @"sample_raw.tif";
                    string referenceImagePath = AppDomain.CurrentDomain.BaseDirectory + referenceProcessedFile;

                    // Overwrites the device data in RawBuffer with the file contents at the
                    // current _width × _height.
                    Tiff.ReadTiff16(referenceImagePath, _capture.RawBuffer, _width, _height);
                }


                if (_applyHistogramEqualization)
                {
                    HistogramEqualization(_capture.RawBuffer, _gray16Processed);
                }
                else
                {
                    // Copies exactly _gray16Processed.Length bytes, so RawBuffer must hold at
                    // least _width × _height × 2 bytes.
                    System.Buffer.BlockCopy(_capture.RawBuffer, 0, _gray16Processed, 0, _gray16Processed.Length);
                }

                // The bitmap and histogram must be updated on the UI thread. BeginInvoke only
                // queues that work, so the task continues straight to the video write.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateBitmapFromGray16(_gray16Processed);
                    if (ShowHistogram)
                        UpdateHistogram(_capture.RawBuffer);
                }));

                // IsRecording and the writer are checked inside the lock. A StopRecordingIfActive
                // that has already run leaves a null writer here, and the frame is then skipped.
                lock (_videoLock)
                {
                    if (IsRecording)
                    {
                        try
                        {
                            _videoWriter?.WriteFrame(_capture.RawBuffer, 0);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Video frame write failed: " + ex.Message, LogType.Error);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Capture raises this possibly off the UI thread, so the flag and the command refresh are
        /// queued onto the dispatcher.
        /// </summary>
        private void OnManualFire()
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsManualFire = true;
                FireXRayCommand.RaiseCanExecuteChanged();
            }));
        }

        // ---- X-Ray trigger type -------------------------------------------------
        private int _triggerTypeIndex;
        /// <summary>
        /// Writes the new value straight into the shared settings. It also raises TriggerTypeName,
        /// because that name is derived from the same setting.
        /// </summary>
        public int TriggerTypeIndex
        {
            get => _triggerTypeIndex;
            set
            {
                if (_triggerTypeIndex == value) return;
                _triggerTypeIndex = value;
                _appSettings.Capture.TriggerType = value;
                OnPropertyChanged(nameof(TriggerTypeIndex));
                OnPropertyChanged(nameof(TriggerTypeName));
            }
        }

        /// <summary>
        /// Reads the setting rather than the field, so it stays correct after the settings dialog
        /// changes it. For example, 1 gives "Hardware Trigger".
        /// </summary>
        public string TriggerTypeName
        {
            get
            {
                switch (_appSettings.Capture.TriggerType)
                {
                    case 0: return "Software Trigger";
                    case 1: return "Hardware Trigger";
                    case 2: return "Rolling Shutter";
                    default:      return "Unknown Trigger";
                }
            }
        }

        // ---- Manual-fire flag --------------------------------------------------

        private bool _isManualFire;
        /// <summary>
        /// Raises on every assignment. Callers refresh FireXRayCommand themselves, or leave that to
        /// a later RaiseDeviceCommands.
        /// </summary>
        public bool IsManualFire
        {
            get => _isManualFire;
            private set { _isManualFire = value; OnPropertyChanged(nameof(IsManualFire)); }
        }

        // ---- UI overlay: Histogram --------------------------------------------

        private const int HistogramBins = 256;

        private bool _showHistogram;
        /// <summary>
        /// Turning the overlay on computes the histogram at once from the current raw buffer
        /// instead of waiting for the next frame. Turning it off keeps the last points.
        /// </summary>
        public bool ShowHistogram
        {
            get => _showHistogram;
            set
            {
                if (_showHistogram == value) return;
                _showHistogram = value;
                OnPropertyChanged(nameof(ShowHistogram));
                if (_showHistogram)
                    UpdateHistogram(_capture.RawBuffer);
            }
        }

        private bool _runSimulation;
        /// <summary>
        /// Read on the worker task in OnImageReady; while true, every image event replaces the
        /// device frame with a sample TIFF.
        /// </summary>
        public bool RunSimulation
        {
            get => _runSimulation;
            set
            {
                if (_runSimulation == value) return;
                _runSimulation = value;
                OnPropertyChanged(nameof(RunSimulation));
            }
        }

        // Histogram drawn as a filled area chart using PointCollection (area shape).
        // X spans bins 0 – 256, Y spans 0 – 1 (normalised to maxCount); the XAML
        // VisualBrush scales the points to the display area.
        private PointCollection _histogramAreaPoints;
        /// <summary>
        /// Each update assigns a new frozen collection and never edits the old one in place.
        /// </summary>
        public PointCollection HistogramAreaPoints => _histogramAreaPoints;

        // Row labels placed next to some histogram.
        private string _histogramMaxLabel = "0";
        /// <summary>
        /// Set together with HistogramMidLabel in UpdateHistogram, so the two labels always
        /// describe the same chart.
        /// </summary>
        public string HistogramMaxLabel => _histogramMaxLabel;

        private string _histogramMidLabel = "0";
        public string HistogramMidLabel => _histogramMidLabel;

        // ---- UI overlay: Histogram Equalization --------------------------------

        private bool _applyHistogramEqualization;
        /// <summary>
        /// Re-runs the whole OnImageReady pipeline on the current RawBuffer, including the
        /// simulation reload and the video write step when those are active.
        /// </summary>
        public bool ApplyHistogramEqualization
        {
            get => _applyHistogramEqualization;
            set
            {
                if (_applyHistogramEqualization == value) return;
                _applyHistogramEqualization = value;
                OnPropertyChanged(nameof(ApplyHistogramEqualization));

                // Re-render cached processed data — no new capture needed.
                OnImageReady();
            }
        }

        /// <summary>
        /// Derived from the shared settings. ExecuteShowSettings re-raises it after the dialog
        /// closes, because nothing else signals a mode change.
        /// </summary>
        public string CaptureModeName
        {
            get
            {
                switch (_appSettings.Capture.CapMode)
                {
                    case 0: return "Raw";
                    case 1: return "Corrected";
                    case 2: return "Test Pattern 1";
                    case 3: return "Test Pattern 2";
                    default: return "Unknown Mode";
                }
            }
        }

        /// <summary>
        /// True only for capture mode 0; re-raised after the settings dialog closes.
        /// </summary>
        public bool IsRawCaptureMode => _appSettings.Capture.CapMode == 0;

        // ---- Command handlers -------------------------------------------------

        private void ExecuteCapture()
        {
            if (SelectedDevice == null) return;

            // The same command starts a capture or aborts the running one, depending on
            // IsCapturing.
            if (!IsCapturing)
            {
                // Reallocate buffers if device dimensions changed
                if (_width != SelectedDevice.Width || _height != SelectedDevice.Height)
                {
                    // The processing buffer and the bitmap are resized before StartCapture, so the
                    // first frame already matches the device size.
                    _width = SelectedDevice.Width;
                    _height = SelectedDevice.Height;
                    _gray16Processed = new byte[_width * _height * 2];
                    CreateOrResizeBitmap(_width, _height);
                }

                HasCapturedImage = false;
                // Stays true until the done, failed or aborted notification arrives in
                // HandleWndProcMessage. Nothing in this method clears it.
                IsCapturing = _capture.StartCapture(SelectedDevice.DeviceId, SelectedDevice.Width, SelectedDevice.Height);
                StatusText = IsCapturing ? "Capturing…" : "Capture failed to start";
                ShowDeviceInfoCommand.RaiseCanExecuteChanged();
                ShowSettingsCommand.RaiseCanExecuteChanged();
            }
            else
            {
                // Only requests the abort. IsCapturing is cleared, and the Fire X-Ray command
                // refreshed, when the aborted notification runs RaiseDeviceCommands.
                _capture.AbortCapture(SelectedDevice.DeviceId);
                IsManualFire = false;
                StatusText = "Aborting…";
            }
        }

        /// <summary>
        /// A recording is a capture with NumFrame forced to 0, with each frame appended to an MP4
        /// file until the capture ends.
        /// </summary>
        private void ExecuteRecord()
        {
            if (SelectedDevice == null) return;

            if (!IsRecording)
            {
                // Reallocate buffers if device dimensions changed
                if (_width != SelectedDevice.Width || _height != SelectedDevice.Height)
                {
                    _width = SelectedDevice.Width;
                    _height = SelectedDevice.Height;
                    _gray16Processed = new byte[_width * _height * 2];
                    CreateOrResizeBitmap(_width, _height);
                }

                HasCapturedImage = false;

                // Override NumFrame with 0 while recording; restored when recording stops
                _numFrameBeforeRecording = _appSettings.Capture.NumFrame;
                // Every path that ends or fails a recording restores the saved value: the catch
                // block, the else branch, and StopRecordingIfActive.
                _appSettings.Capture.NumFrame = 0;

                IsCapturing = _capture.StartCapture(SelectedDevice.DeviceId, SelectedDevice.Width, SelectedDevice.Height);
                if (IsCapturing)
                {
                    // Create video writer
                    string videoPath =
                       _appSettings.Capture.ImageFileFolder +
                       @"\" +
                       _capture.ImageFileName +
                       DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss") +
                       ".mp4";
                    try
                    {
                        // The writer is sized from the device's own width and height, the same
                        // size as the frames that will be written to it.
                        _videoWriter = new NativeGrayscaleMp4Writer(
                            videoPath,
                            SelectedDevice.Width,
                            SelectedDevice.Height,
                            50_000_000, // bitrate = 50Mbps
                            8);        // fps

                        IsRecording = true;
                        StatusText = "Recording…";
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Failed to start recording: " + ex.Message, LogType.Error);
                        // NumFrame is restored here directly because IsRecording is still false,
                        // so the StopRecordingIfActive triggered by the abort notification will do
                        // nothing.
                        _capture.AbortCapture(SelectedDevice.DeviceId);   // the SDK then reports 184
                        _appSettings.Capture.NumFrame = _numFrameBeforeRecording;
                        IsRecording = false;
                        StatusText = "Recording failed to start";
                    }
                }
                else
                {
                    // The capture never started, so only the NumFrame override has to be undone.
                    _appSettings.Capture.NumFrame = _numFrameBeforeRecording;
                    StatusText = "Capture failed to start";
                }

                ShowDeviceInfoCommand.RaiseCanExecuteChanged();
                ShowSettingsCommand.RaiseCanExecuteChanged();
                CaptureCommand.RaiseCanExecuteChanged();
            }
            else
            {
                // Only requests the stop. The file is finalised by StopRecordingIfActive when the
                // capture-ended notification arrives.
                _capture.AbortCapture(SelectedDevice.DeviceId);
                StatusText = "Stopping recording…";
            }
        }

        /// <summary>
        /// Returns at once; the new list arrives later through OnDevicesEnumerated.
        /// </summary>
        private void ExecuteRefreshDevices()
        {
            Logger.Log("Refreshing device list…", LogType.Info);
            _deviceSvc.EnumerateDevices();
        }

        /// <summary>
        /// Opens a modal dialog owned by the main window. The command is disabled while capturing.
        /// </summary>
        private void ExecuteShowDeviceInfo()
        {

            var win = new DeviceInfoDialog(
                new DeviceInfoViewModel(SelectedDevice,_deviceSvc))
            {
                Owner = Application.Current.MainWindow
            };
            win.ShowDialog();

        }

        /// <summary>
        /// The dialog receives the shared AppSettings by reference and edits it in place. After it
        /// closes, every property derived from those settings is re-raised. The field is set
        /// directly to skip the setter, which would write the same value back.
        /// </summary>
        private void ExecuteShowSettings()
        {
            var win = new SettingsDialog(
                new SettingsViewModel(SelectedDevice, _deviceSvc, _appSettings))
            {
                Owner = Application.Current.MainWindow
            };
            win.ShowDialog();

            // Refresh UI-facing properties that derive from AppSettings
            _triggerTypeIndex = _appSettings.Capture.TriggerType;
            OnPropertyChanged(nameof(TriggerTypeIndex));
            OnPropertyChanged(nameof(TriggerTypeName));
            OnPropertyChanged(nameof(CaptureModeName));
            OnPropertyChanged(nameof(IsRawCaptureMode));
        }

        /// <summary>
        /// On failure it returns early, so IsManualFire stays true and the button stays enabled for
        /// another try.
        /// </summary>
        private void ExecuteFireXRay()
        {
            if (SelectedDevice == null) return;
            if (!_capture.FireLightSource()) return;   // failed: Fire X-Ray stays enabled
            IsManualFire = false;
            FireXRayCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Loads Themes/Dark.xaml or Themes/Light.xaml, removes the first merged dictionary whose
        /// source ends with either name, then adds the new one, so two themes are never merged
        /// together. If no theme dictionary is found, the new one is only added.
        /// </summary>
        private void ExecuteToggleTheme()
        {
            bool toDark = !IsDarkTheme;
            string name = toDark ? "Dark" : "Light";

            var uri = new Uri($"Themes/{name}.xaml", UriKind.Relative);
            var dict = new ResourceDictionary { Source = uri };

            var merged = Application.Current.Resources.MergedDictionaries;
            var old = merged.FirstOrDefault(d =>
                d.Source != null &&
                (d.Source.OriginalString.EndsWith("Dark.xaml") ||
                 d.Source.OriginalString.EndsWith("Light.xaml")));
            if (old != null) merged.Remove(old);
            merged.Add(dict);

            IsDarkTheme = toDark;
        }

        /// <summary>
        /// Refreshes every command whose CanExecute reads the selection, capture, recording or
        /// manual-fire state. RefreshDevicesCommand is left out because it depends only on
        /// IsInitialized.
        /// </summary>
        private void RaiseDeviceCommands()
        {
            ShowDeviceInfoCommand.RaiseCanExecuteChanged();
            ShowSettingsCommand.RaiseCanExecuteChanged();
            CaptureCommand.RaiseCanExecuteChanged();
            RecordCommand.RaiseCanExecuteChanged();
            FireXRayCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Stops an active recording if one is active.
        /// </summary>
        private void StopRecordingIfActive()
        {
            // Dispose runs in finally, so the writer is released even if Stop throws. The field is
            // nulled inside the lock, so a later frame write sees null and skips.
            if (IsRecording)
            {
                lock (_videoLock)
                {
                    try
                    {
                        _videoWriter?.Stop();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Failed to finalize recording: " + ex.Message, LogType.Error);
                    }
                    finally
                    {
                        _videoWriter?.Dispose();
                        _videoWriter = null;
                    }
                }

                IsRecording = false;
                _appSettings.Capture.NumFrame = _numFrameBeforeRecording;
                Logger.Log("Recording saved.",LogType.Message);
            }
        }

        /// <summary>
        /// Used after initialisation and enumeration, when IsInitialized may also have changed.
        /// </summary>
        private void RaiseAllCommands()
        {
            RaiseDeviceCommands();
            RefreshDevicesCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Handed to the native layer in Initialize. It changes no bound property, only logs
        /// through Logger and passes the two sequence-ready events to Capture. It returns 0 for
        /// every code; codes not listed are ignored.
        /// </summary>
        private uint HandleEventCallback(IntPtr pClass, uint msg, uint wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case 180:
                Logger.Log(">>> Sequence Trigger Ready (API waiting...) <<<", LogType.Callback);
                _capture.HandleSeqTriggerReady(wParam, lParam);
                break;

                case 192:
                Logger.Log(">>> Callback: Sequence X-Ray Ready (API waiting...) <<<", LogType.Callback);
                _capture.HandleSeqXrayReady(wParam, lParam);
                break;

                case 150:
                    Logger.Log(">>> Enumeration complete <<<", LogType.Callback);
                    break;

                case 200:
                    Logger.Log(">>> Device is in SuperSpeed mode <<<", LogType.Callback);
                    break;

                case 145:
                    Logger.Log(">>> X-Ray Detected <<<", LogType.Callback);
                    break;

                case 106:
                    Logger.Log($">>> DevID {wParam}: loading correction data failed. Image processing will be disabled <<<", LogType.Error);
                    break;

                case 107:
                    Logger.Log($">>> Correction file loaded for DevID {wParam} <<<", LogType.Callback);
                    break;

                case 108:
                    Logger.Log($">>> DevID {wParam}: downloading correction data from flash... <<<", LogType.Callback);
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Called with window messages. It returns true when the code is one handled here, so the
        /// window can mark the message handled; unknown codes return false.
        /// </summary>
        public bool HandleWndProcMessage(uint msg, IntPtr wParam, IntPtr lParam)
        {
            bool handled = true;
            switch (msg)
            {
                case 100:
                    Logger.Log("*** Device Inserted ***",LogType.Message);
                    StatusText = "Device connected";
                    IsDeviceConnected = true;
                    // The list and IsDeviceConnected are settled again when OnDevicesEnumerated
                    // runs.
                    _deviceSvc.EnumerateDevices();   // re-enumerate
                    break;

                case 101:
                    Logger.Log("*** Device Removed ***", LogType.Message);
                    StatusText = "Device disconnected";
                    IsDeviceConnected = false;
                    _deviceSvc.EnumerateDevices();   // re-enumerate
                    break;

                case 150:
                    Logger.Log("*** Enumeration complete ***", LogType.Message);
                    StatusText = "Enumeration complete!";
                    break;

                case 181:
                    // wParam arrives zero-based and is shown one-based: wParam 0 becomes
                    // ImageIndex 1, which is also the index passed to Capture.
                    uint imageIndex = (uint)((int)wParam + 1);
                    Logger.Log($"*** Sequence Image Ready: ImageIndex={imageIndex} ***", LogType.Message);
                    StatusText = $"Image {imageIndex} captured";
                    _capture.HandleImage(imageIndex, lParam);
                    break;

                // The done, failed and aborted codes share the same cleanup: clear IsCapturing,
                // finalise any recording, restore NumFrame, and refresh the commands.
                case 182:
                    Logger.Log("*** Sequence Capture Done ***", LogType.Message);
                    StatusText = "Sequence capture complete";
                    IsCapturing = false;
                    StopRecordingIfActive();
                    RaiseDeviceCommands();
                    break;

                case 183:
                    Logger.Log($"*** Sequence Capture Failed: ErrorCode={wParam} ***", LogType.Error);
                    StatusText = $"Sequence capture failed";
                    IsCapturing = false;
                    StopRecordingIfActive();
                    RaiseDeviceCommands();
                    break;

                case 184:
                    Logger.Log("*** Sequence Capture Aborted ***", LogType.Message);
                    StatusText = "Sequence capture aborted";
                    IsCapturing = false;
                    StopRecordingIfActive();
                    RaiseDeviceCommands();
                    break;

                case 197:
                    // A non-zero wParam is logged as the warning threshold and zero as the
                    // shutdown threshold; both set the same status text.
                    if (wParam != IntPtr.Zero)
                    {
                        Logger.Log($"*** WARNING: Device temperature is over warning threshold ***", LogType.Error);
                    }
                    else
                    {
                        Logger.Log($"*** ERROR: Device temperature is over shutdown threshold ***", LogType.Error);
                    }
                    StatusText = "Temperature warning!";
                    break;

                case 175:
                    // Temperature report received
                    if (lParam != IntPtr.Zero)
                    {
                        // Copies the report out of unmanaged memory at lParam; nothing is read
                        // when lParam is null.
                        var tempReport = (F40Api.TEMPERATURE_REPORT_TS)Marshal.PtrToStructure(lParam, typeof(F40Api.TEMPERATURE_REPORT_TS));
                        Logger.Log($"*** Temperature Report Received: {tempReport.deviceTemperature:F2} °C, USB current: {tempReport.usbCurrent:F2} ***", LogType.Message);
                    }
                    break;

                case 113:
                    // Single image ready event - image number = 1
                    Logger.Log("*** Image Ready (Single Capture) ***", LogType.Message);
                    StatusText = "Image ready";
                    break;

                case 171:
                    // Capture failed - param1 contains error code
                    Logger.Log($"*** Capture Failed *** Error: ErrorCode={wParam}", LogType.Error);
                    StatusText = "Capture failed";
                    break;

                case 120:
                    // Hardware error - param1 contains error code
                    Logger.Log($"*** Hardware Error: ErrorCode={wParam} ***", LogType.Error);
                    StatusText = $"HW error: {wParam}";
                    break;

                // These codes are logged in HandleEventCallback as well; here they also update
                // StatusText.
                case 145:
                    Logger.Log("*** X-Ray Detected ***", LogType.Message);
                    StatusText = "X-Ray detected";
                    break;

                case 106:
                    Logger.Log($"*** DevID {wParam}: loading correction data failed. Image processing will be disabled ***", LogType.Error);
                    StatusText = "Loading correction data failed";
                    break;

                case 107:
                    Logger.Log($"*** Correction file loaded for DevID {wParam} ***", LogType.Message);
                    StatusText = "Correction file loaded";
                    break;

                case 108:
                    Logger.Log($"*** DevID {wParam}: downloading correction data from flash... ***", LogType.Message);
                    StatusText = "Downloading correction file";
                    break;

                default:
                    handled = false;
                    break;
            }

            return handled;
        }

        // ---- INotifyPropertyChanged -------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this class passes nameof explicitly, so CallerMemberName only matters
        /// for calls without an argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Creates a WriteableBitmap, which belongs to the creating thread's dispatcher; it is
        /// called only from the constructor and from command handlers.
        /// </summary>
        private void CreateOrResizeBitmap(int width, int height)
        {
            lock (_bitmapLock)
            {
                // For a null bitmap both sides compare a null int with a number, which is false,
                // so the first call always creates a bitmap.
                if (_bitmap?.PixelWidth == width && _bitmap?.PixelHeight == height)
                    return;

                // Gray16 stores one 16-bit little-endian value per pixel at 96 DPI, so a pixel
                // value needs no conversion on display.
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray16, null);
                HasCapturedImage = false;
                OnPropertyChanged(nameof(CapturedImage));
            }
        }

        private void UpdateBitmapFromGray16(byte[] data16)
        {
            lock (_bitmapLock)
            {
                if (_bitmap == null || data16 == null)
                    return;

                // The stride is width × 2 bytes; for example, 2758 pixels give 5516 bytes per row.
                // The full-frame rectangle means data16 must hold at least stride × height bytes.
                _bitmap.WritePixels(
                    new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight),
                    data16,
                    _bitmap.PixelWidth * 2,
                    0);
                HasCapturedImage = true;
            }
        }

        /// <summary>
        /// Computes a 256-bin histogram from the current 16-bit grayscale data
        /// and converts it into a PointCollection suitable for a WPF area
        /// chart.
        ///
        /// The points are normalised to a 256×1 coordinate space (0-256 on X,
        /// 0-1 on Y) so the XAML VisualBrush can scale the chart on-the-fly
        /// without any resize events.
        ///
        /// Area outline:  	Point(0,1), Point(x,y) for each bin,
        ///     (256,1)
        /// </summary>
        private void UpdateHistogram(byte[] gray16)
        {
            // Runs on the UI thread. Each pixel is binned by its high byte, so the value 0x1234
            // lands in bin 0x12 (18). maxCount starts at 1, so the later division is never by
            // zero. Y is inverted so that the fullest bin reaches 0 (the top) and an empty bin
            // stays at 1. With a peak of 1,234,567 the labels read "1.2M" and "617.3K".
            if (gray16 == null || gray16.Length < 2)
                return;

            int pixelCount = gray16.Length / 2;
            int[] hist = new int[HistogramBins];
            for (int i = 0; i < pixelCount; i++)
                hist[gray16[(i * 2) + 1]]++;   // second byte is high 8 bits

            int maxCount = 1;
            for (int i = 0; i < HistogramBins; i++)
                if (hist[i] > maxCount) maxCount = hist[i];

            // Area outline: baseline → rising edge → horizontal top → falling edge.
            // Each bin occupies [x, x+1) width.
            var points = new PointCollection(HistogramBins * 2 + 2);
            // The first point plus two points per bin plus the last point give 2 × 256 + 2 = 514
            // points, the capacity reserved above.
            points.Add(new Point(0, 1));           // baseline start (bottom-left)
            for (int bin = 0; bin < HistogramBins; bin++)
            {
                double y = 1.0 - (double)hist[bin] / maxCount;
                points.Add(new Point(bin, y));          // top of current bin
                points.Add(new Point(bin + 1, y));      // horizontal run to next bin
            }
            points.Add(new Point(HistogramBins, 1));    // falling edge (below last bin)
            points.Freeze();   // thread-safe; data assigned to UI immediately afterwards

            _histogramAreaPoints = points;
            OnPropertyChanged(nameof(HistogramAreaPoints));

            _histogramMaxLabel = FormatCount(maxCount);
            _histogramMidLabel = FormatCount(maxCount / 2);
            OnPropertyChanged(nameof(HistogramMaxLabel));
            OnPropertyChanged(nameof(HistogramMidLabel));
        }

        /// <summary>
        /// Shows at most one decimal and drops a trailing zero: 999 gives "999", 1500 gives "1.5K",
        /// and 2,000,000 gives "2M".
        /// </summary>
        private static string FormatCount(int count)
        {
            if (count >= 1_000_000) return $"{count / 1e6:0.#}M";
            if (count >= 1_000) return $"{count / 1e3:0.#}K";
            return count.ToString();
        }

        /// <summary>
        /// Generic so that both the int results of the equalisation and the double results of the
        /// direct-hit correction can share it.
        /// </summary>
        private static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0) return min;
            if (value.CompareTo(max) > 0) return max;
            return value;
        }

        /// <summary>
        /// Written on the worker task in OnImageReady and read on the UI thread when the bitmap is
        /// updated. It is replaced when the frame size changes.
        /// </summary>
        private byte[] _gray16Processed;

        /// <summary>
        /// Produces a histogram-equalised 16-bit grayscale buffer from the
        /// captured source. Supports only 16-bit grayscale; no color, 10-bit,
        /// or 14-bit inputs are accepted. Output is written into the
        /// caller-provided dst16 buffer, which must be at least
        /// _width * _height * 2 bytes.
        /// </summary>
        private void HistogramEqualization(byte[] src16, byte[] dst16)
        {
            // The pixel count comes from _width and _height, not from the array lengths, so src16
            // and dst16 must each hold at least that many little-endian 16-bit values.
            int pixelCount = _width * _height;
            var histogram = new int[65536];
            // 16-bit full-range histogram: pixelValue -> count
            for (int i = 0; i < pixelCount; i++)
            {
                ushort v=(ushort)(src16[i * 2] | (src16[i * 2 + 1] << 8));
                histogram[v]++;
            }

            // Minimum level (first non-zero bin) and its pixel count
            int minLevel = 0;
            // Finds the darkest value present. Its own count is subtracted below, so that value
            // maps to 0.
            for (int i = 0; i < 65536; i++){
                if (histogram[i] > 0)
                {
                    minLevel = i;
                    break;
                }
            }
                
            int minLevelPixelCount = histogram[minLevel];

            // Degenerate: all pixels in one bin — nothing to equalise
            if (pixelCount == minLevelPixelCount)
            {
                Array.Clear(_gray16Processed, 0, _gray16Processed.Length);
                return;
            }

            // lookup[pixelValue] -> equalised pixelValue
            var lookup = new ushort[65536];
            long accumulateCount = 0;
            // Maps the cumulative count onto 0 to 65535. For the values 10, 10, 20 and 30:
            // minLevel is 10 with count 2, the scale is 65535 / 2, and lookup[10] = 0, lookup[20]
            // = round(1 × 32767.5) = 32768, lookup[30] = 65535.
            double scale = 65535.0 / (pixelCount - minLevelPixelCount);

            for (int i = 0; i < 65536; i++)
            {
                accumulateCount += histogram[i];
                // Bins below minLevel are empty, so their entries only need a defined value.
                if (i < minLevel)
                {
                    lookup[i] =0;
                }
                else
                {
                    // The cumulative count never exceeds pixelCount, so the result stays within
                    // range; the clamp only bounds rounding.
                    int val = (int)Math.Round((accumulateCount - minLevelPixelCount) * scale);
                    lookup[i] = (ushort)Clamp(val, 0, 65535);
                }
            }

            // Apply look-up
            for (int i = 0; i < pixelCount; i++)
            {
                ushort v = (ushort)(src16[i * 2] | (src16[i * 2 + 1] << 8));
                ushort e = lookup[v];
                // Written back little-endian, the same byte order in which the values were read.
                dst16[i * 2] = (byte)(e & 0xFF);           // low byte
                dst16[i * 2 + 1] = (byte)(e >> 8);          // high byte
            }
        }

        /// <summary>
        /// Detects highlight (direct hit) pixels and replaces them with a
        /// value consistent with the surrounding average + 0.4 * standard
        /// deviation of the surrounding pixels.
        ///
        /// Algorithm per pixel (p):
        ///   μ = average of surrounding 8 neighbors
        ///   σ = standard deviation of the 8 neighbors
        ///   if (p - μ > 0.4 * σ) p = μ + 0.4 * σ
        /// </summary>
        private static void DirectHitCorrection(byte[] image, int width, int height)
        {
            // Buffer.BlockCopy copies raw bytes into the ushort array, so values are read in the
            // machine's byte order. Images narrower or shorter than 3 pixels pass through
            // unchanged.
            if (image == null) throw new ArgumentNullException(nameof(image));

            int pixelCount = width * height;
            if (image.Length < pixelCount*2) throw new ArgumentException("Image buffer is too small.");

            Logger.Log("Direct hit correction is applied to the image.", LogType.Info);
    
            var work = new ushort[pixelCount];
            Buffer.BlockCopy(image, 0, work, 0, pixelCount*2);
            // Neighbours are always read from the untouched work array, so a corrected pixel never
            // affects the statistics of the pixels after it.
            var result = (ushort[])work.Clone();

            // Edge pixels (1-pixel border) are left unchanged
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    double avg = 0, rms = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dy == 0 && dx == 0) continue;
                            double val = work[(y + dy) * width + (x + dx)];
                            avg += val;
                            rms += val * val;
                        }
                    }
                    avg /= 8.0;
                    // sigma is the square root of the mean square minus the squared mean. With
                    // four neighbours at 90 and four at 110, the mean is 100 and sigma is 10, so a
                    // pixel of 500 becomes 104. If rounding makes the variance slightly negative,
                    // sigma is NaN, the comparison is false, and the pixel is kept.
                    double sigma = Math.Sqrt((rms / 8.0) - avg * avg);

                    // Only correct if pixel is notably brighter
                    int i = y * width + x;
                    if (work[i] - avg > 0.4 * sigma)
                    {
                        double clamped = avg + 0.4 * sigma;
                        // The cast to ushort truncates the clamped double, so 104.9 would be
                        // stored as 104.
                        result[i] = (ushort)Clamp(clamped, 0.0, 65535.0);
                    }
                }
            }

            Buffer.BlockCopy(result, 0, image, 0, pixelCount*2);
        }

    }

    // Simple RelayCommand implementation
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// The command parameter is ignored by both delegates.
        /// </summary>
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// Raised only through RaiseCanExecuteChanged and never hooked to CommandManager, so the
        /// view model must call it after every state change that a CanExecute reads.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no CanExecute delegate the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object parameter) => _execute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
