/*
 * Dialog that shows a DeviceInfoViewModel, applies the shared title bar theme, lets the left mouse
 * button drag it from anywhere, and closes through OnClose.
 */
using System.Windows;
using F40Demo.ViewModels;

namespace F40Demo.Views
{
    public partial class DeviceInfoDialog : Window
    {
        public DeviceInfoDialog(DeviceInfoViewModel vm)
        {
            InitializeComponent();
            MouseLeftButtonDown += (_, _) => DragMove();
            Services.TitleBarTheme.Apply(this);
            DataContext = vm;
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
