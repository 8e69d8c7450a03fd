using System.Windows;
using System.Windows.Input;
using Bootstrapper.Models;
using Bootstrapper.ViewModels;

namespace Bootstrapper
{
    public partial class MainWindow : Window
    {
        public MainWindow(InstallerConfig config)
        {
            InitializeComponent();
            var vm = new InstallerViewModel(config);
            DataContext = vm;
            // Alt+F4 and the taskbar follow the ✕ button's rule: no closing while the setup runs.
            Closing += (_, e) => e.Cancel = !vm.CloseCommand.CanExecute(null);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    }
}
