using System.Windows;

namespace PCLauncher
{
    public partial class App : Application
    {
    }
}
