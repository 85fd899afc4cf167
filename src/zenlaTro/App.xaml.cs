using System.Configuration;
using System.Windows;

namespace zenlaTro
{
    /// <summary>
    /// Stands in for the login, which is not part of this program: every appSettings key of
    /// App.config is copied into Properties, where the pages read it. Nothing is checked.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                Properties[key] = ConfigurationManager.AppSettings[key];
            }
        }
    }
}
