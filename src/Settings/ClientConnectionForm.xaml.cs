using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using NetExamCommonUI.Enums;
using NetExamCommonUI.Windows;

namespace NetExamClient.Settings
{
    /// <summary>
    /// Класс формы, предназначенной для задания настроек подключения.
    /// </summary>
    public partial class ClientConnectionForm : SettingsWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientConnectionForm"/> class.
        /// </summary>
        public ClientConnectionForm()
        {
            // The XAML bindings update the view model on every keystroke, so validation always
            // sees the current text.
            InitializeComponent();
        }
    }
}
