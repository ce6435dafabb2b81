// Stand-in for NetExamCommonUI: the shared connection-settings window and its connection check.
using System.Windows;
using NetExamCommonUI.Enums;

namespace NetExamCommonUI
{
    /// <summary>The outcome of a connection check and the text to show for it.</summary>
    public class ConnectionResult
    {
        public ConnectionResult(EStatusConnection status, string message)
        {
            Status = status;
            Message = message;
        }

        public EStatusConnection Status { get; }
        public string Message { get; }
    }
}

namespace NetExamCommonUI.Enums
{
    public enum EStatusConnection
    {
        Success,
        Error
    }
}

namespace NetExamCommonUI.Services
{
    /// <summary>Checks whether a program can reach its server.</summary>
    public interface IConnectionCheckService
    {
        ConnectionResult TryConnect(string serverName, int port, params object[] additionalParameters);
    }
}

namespace NetExamCommonUI.Windows
{
    /// <summary>The base window of the NetExam settings forms.</summary>
    public class SettingsWindow : Window
    {
    }
}
