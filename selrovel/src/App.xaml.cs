/*
 * Shows a splash image while the application starts, then continues with the normal WPF startup.
 */
using System.Windows;
using CalbeRel.LocatorUtils;

namespace selrovel {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
       

        protected override void OnStartup(StartupEventArgs e)
        {
            SplashScreen splashScreen = new SplashScreen("images/splashscreen.png");

            // Passing true closes the splash automatically once the application has finished
            // loading.
            splashScreen.Show(true);

            base.OnStartup(e);
        }
    }
}
