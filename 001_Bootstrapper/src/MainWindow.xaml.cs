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
            DataContext = new InstallerViewModel(config);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    }
}
