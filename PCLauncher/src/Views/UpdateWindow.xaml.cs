using System.Windows;
using System.Windows.Input;
using PCLauncher.ViewModels;

namespace PCLauncher.Views
{
    /// <summary>启动器/游戏更新弹窗：由 ViewModel 的 RequestClose 关闭；更新中被用户关掉则取消。</summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow(UpdateWindowViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.RequestClose += Close;
            Closed += (_, _) => vm.RequestClose -= Close;
            Closing += (_, _) => { if (vm.IsBusy && !vm.IsDone) vm.CancelInFlight(); };
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
