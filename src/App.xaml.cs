/*
 * Sets up the application at startup: merges a theme colour dictionary, picks the first window
 * from the command-line arguments, reads an optional client id given after "-cid", and passes the
 * application's parent folder and product type to NLog as layout variables. A separate lazily read
 * setting decides whether pre-cached images are used.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using NetExamClient.Service;
using NLog;
using NLog.Layouts;

namespace NetExamClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public static int ClientId { get; private set; }

        static App()
        {
            // Stays -1 unless "-cid" is followed by an integer argument.
            ClientId = -1;
        }

        private static readonly Lazy<bool> _caching = new Lazy<bool>(() =>
        {
            string innerCaching = ConfigurationManager.AppSettings["caching"];
            try
            {
                Trace.WriteLine("Caching option: " + innerCaching);
                // A missing setting means true. A value Convert.ToBoolean cannot parse, such as
                // "yes", throws FormatException and falls to false.
                return innerCaching == null || Convert.ToBoolean(innerCaching);
            }
            catch
            {
                return false;
            }
        });

        public static bool UsePreCachedImages => _caching.Value;

        protected override void OnStartup(StartupEventArgs e)
        {
            this.ChangeTheme();
            // Contains matches anywhere in an argument, so "--settings" also opens the settings
            // form.
            this.StartupUri = e.Args.Any(s => s.Contains("-settings")) ? new Uri("Settings\\ServiceSettingsForm.xaml", UriKind.Relative) : 
                                                                         new Uri("MainWindow.xaml", UriKind.Relative);

            var cidIndex = Array.IndexOf(e.Args, "-cid");
            // The bounds check skips a "-cid" given as the last argument.
            if (cidIndex != -1 && cidIndex + 1 < e.Args.Length)
            {
                int clientId;
                if (int.TryParse(e.Args[cidIndex + 1], out clientId))
                    ClientId = clientId;
            }

            ConfigureApp();
            base.OnStartup(e);
        }

        private void ChangeTheme()
        {
            Current.Resources.MergedDictionaries.Add(new ResourceDictionary { 
                    Source = new Uri("Resources/" + Forward.NetExam.Common.CommonConfiguration.ThemeStyleName + "/ColorsBrushes.xaml", UriKind.RelativeOrAbsolute) });
        }

        private static void ConfigureApp()
        {
            ConfigureLogger();
        }

        private static void ConfigureLogger()
        {
            var clientProductTypeReader = ClientProductTypeReader.Instance;
            LogManager.Configuration.Variables["ClientParentDirectory"] = (SimpleLayout)clientProductTypeReader.FindApplicationParentFolder();
            LogManager.Configuration.Variables["ClientProductType"] = (SimpleLayout)clientProductTypeReader.GetProductType().ToString();
            // Loggers created earlier only pick up the new variables after this call.
            LogManager.ReconfigExistingLoggers();
        }
    }
}
