using System.Windows;

namespace WildLifeLauncher
{
    public partial class App : Application
    {
    }
}
