/*
 * Starts the bootstrapper with this assembly, shows the view of its root visual as the main
 * window, and stops the bootstrapper when the application exits.
 */
using System.Reflection;
using System.Windows;

namespace DalviRel.A
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            BootStrapper.Start(Assembly.GetExecutingAssembly());
            MainWindow = (Window)BootStrapper.RootVisual.View;
            MainWindow.Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            BootStrapper.Stop();
        }
    }
}
