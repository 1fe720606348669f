/*
 * Main application window that hosts a MainViewModel as its data context and connects it to Win32.
 * Once the native handle exists, it shows the assembly version, applies the title bar theme and
 * builds a status-dot pulse animation. It then subscribes to the view model, hooks the message
 * loop to forward selected messages to the view model, and passes the handle to it. Property
 * changes on the view model drive the pulse while a device is connected, and re-theme every window
 * when the dark theme flag flips. Closing the window shuts the view model down.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using F40Demo.Services;
using F40Demo.ViewModels;

namespace F40Demo
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Null until OnSourceInitialized builds it; the same animation instance is restarted on
        /// every connect.
        /// </summary>
        private DoubleAnimation? _dotPulse;

        public MainWindow()
        {
            InitializeComponent();
            _vm = new MainViewModel();
            DataContext = _vm;
        }

        /// <summary>
        /// This work is done here rather than in the constructor because the handle from
        /// WindowInteropHelper is only available once the window's source is initialized.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            F40SDK.Text = "F40Demo v" + Assembly.GetExecutingAssembly().GetName().Version;

            TitleBarTheme.Apply(this);

            // Build the dot pulse animation 
            _dotPulse = new DoubleAnimation(1.0, 0.25,
                new Duration(TimeSpan.FromSeconds(1.2)))
            {
                // With AutoReverse, each cycle fades from 1.0 to 0.25 over 1.2 s and back over 1.2
                // s, 2.4 s in all, repeating until the animation is removed.
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };

            // Subscribed before Initialize so that a connection or theme change raised during
            // initialization already reaches the handler.
            _vm.PropertyChanged += OnVmPropertyChanged;

            // Register WndProc hook
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(hwnd);
            // The hook is added before the view model receives the handle, so forwarded messages
            // can flow as soon as the view model starts using it.
            source.AddHook(WndProcHook);

            // Initialize VM with window handle
            _vm.Initialize(hwnd);
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsDeviceConnected))
            {
                if (_vm.IsDeviceConnected)
                    StatusDot.BeginAnimation(OpacityProperty, _dotPulse);
                else
                {
                    // Passing null removes the running animation; the opacity is then set to 1 so
                    // the dot stays fully visible while disconnected.
                    StatusDot.BeginAnimation(OpacityProperty, null);
                    StatusDot.Opacity = 1.0;
                }
            }
            else if (e.PropertyName == nameof(MainViewModel.IsDarkTheme))
            {
                TitleBarTheme.ApplyToAllWindows(_vm.IsDarkTheme);
                // Re-evaluates the log list's items after the theme switch so that the entries are
                // produced again under the new theme.
                logListBox.Items.Refresh();
            }
        }

        /// <summary>
        /// Only the message numbers listed below reach the view model, whose return value sets
        /// handled; every other message passes through untouched, and the hook always returns zero.
        /// </summary>
        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var m = (uint)msg;
            // Forward all relevant messages to VM for handling
            switch (m)
            {
                case 100:
                case 101:
                case 106:
                case 107:
                case 108:
                case 113:
                case 120:
                case 130:
                case 145:
                case 150:
                case 170:
                case 171:
                case 175:
                case 180:
                case 181:
                case 182:
                case 183:
                case 184:
                case 192:
                case 195:
                case 196:
                case 197:
                case 198:
                case 199:
                case 200:
                    handled = _vm.HandleWndProcMessage(m, wParam, lParam);
                    break;
            }
            return IntPtr.Zero;
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // The close is never cancelled here, so the view model is shut down every time the
            // window closes.
            _vm.Shutdown();
        }
    }

}
