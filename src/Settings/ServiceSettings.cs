using System.ComponentModel;
using System.Diagnostics;
using NLog;

namespace NetExamClient.Settings
{
    /// <summary>
    /// This workplace's connection settings. They are kept between runs in the user settings of
    /// Properties/Settings; the settings form binds to Current.
    /// </summary>
    public class ServiceSettings : INotifyPropertyChanged
    {
        private static readonly Logger Logger = LogManager.GetLogger("NetExamClient");

        public static ServiceSettings Current { get; } = new ServiceSettings();

        /// <summary>
        /// The trace listener MainWindow adds, so Trace output goes to the same log, at the level
        /// the shipped NLog.config keeps.
        /// </summary>
        public static TraceListener LoggerInstance { get; } = new NLogTraceListener { DefaultLogLevel = LogLevel.Info };

        public static void LoggerWrite(string text)
        {
            Logger.Info(text);
        }

        private string _serverName;
        private int _port;
        private int _workPlaceNum;
        private bool _runAutomatically;

        private ServiceSettings()
        {
            ReadSettings();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ServerName
        {
            get => _serverName;
            set { _serverName = value; OnPropertyChanged(nameof(ServerName)); }
        }

        public int Port
        {
            get => _port;
            set { _port = value; OnPropertyChanged(nameof(Port)); }
        }

        public int WorkPlaceNum
        {
            get => _workPlaceNum;
            set { _workPlaceNum = value; OnPropertyChanged(nameof(WorkPlaceNum)); }
        }

        public bool RunAutomatically
        {
            get => _runAutomatically;
            set { _runAutomatically = value; OnPropertyChanged(nameof(RunAutomatically)); }
        }

        /// <summary>Takes the stored values again, dropping unsaved changes.</summary>
        public void ReadSettings()
        {
            var stored = Properties.Settings.Default;
            stored.Reload();
            ServerName = stored.ServerName;
            Port = stored.Port;
            WorkPlaceNum = stored.WorkPlaceNum;
            RunAutomatically = stored.RunAutomatically;
        }

        public void SaveSettings()
        {
            var stored = Properties.Settings.Default;
            stored.ServerName = ServerName;
            stored.Port = Port;
            stored.WorkPlaceNum = WorkPlaceNum;
            stored.RunAutomatically = RunAutomatically;
            stored.Save();
        }

        /// <summary>Makes every binding read the values again, edited or not.</summary>
        public void UpdateBindings()
        {
            OnPropertyChanged(string.Empty);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
