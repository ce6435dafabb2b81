// Stand-in for Forward.NetExam.Common: the pieces every NetExam program shares.
using System.Configuration;
using System.Windows;

namespace Forward.NetExam.Common
{
    /// <summary>The base of the NetExam programs' WPF applications.</summary>
    public class Application : System.Windows.Application
    {
    }

    /// <summary>Localised texts of the NetExam programs (the toolkit's, under this name).</summary>
    public class Language
    {
        public static Language Instance { get; } = new Language();

        public string Get(string key, string defaultText)
        {
            return Forward.Toolkit.Localization.Language.Instance.Get(key, defaultText);
        }
    }

    public static class CommonConfiguration
    {
        /// <summary>The theme folder under Resources/ and Pics/: appSettings "ThemeStyleName", else "Default".</summary>
        public static string ThemeStyleName => ConfigurationManager.AppSettings["ThemeStyleName"] ?? "Default";
    }

    public enum MsgWindowType
    {
        Ok
    }

    /// <summary>The NetExam message box.</summary>
    public static class MsgWindow
    {
        public static MessageBoxResult Show(string text, string caption, MsgWindowType type)
        {
            return MessageBox.Show(text, caption, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(Window owner, string text)
        {
            return MessageBox.Show(owner, text, owner?.Title ?? "", MessageBoxButton.OK);
        }
    }
}

namespace Forward.NetExam.Common.Enums
{
    public enum EProductType
    {
        NetExamClient
    }
}

namespace Forward.NetExam.Common.Services.Interfaces
{
    using Forward.NetExam.Common.Enums;

    /// <summary>Tells which NetExam product is running and where it is installed.</summary>
    public interface IProductTypeReader
    {
        EProductType GetProductType();
        string FindApplicationParentFolder();
    }
}
