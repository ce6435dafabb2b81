/*
 * Edits the connection settings held in ServiceSettings.Current: server name, port, workplace
 * number and whether the program starts automatically. Edits wait in bindGroup and are committed
 * into the settings only after Validate passes, either on Save or on a test connection. Save also
 * writes the settings and registers or unregisters the assembly with AutorunManager. CanCancel
 * compares the pending values with the committed ones and is re-announced after each edit, while
 * Cancel reloads the stored settings and refreshes the bindings. AddressString builds the service
 * address from the current settings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using NetExamClient;
using NetExamClient.Service;
using Forward.Toolkit.Win32;
using System.Windows.Controls;
using System.Windows.Media;
using Forward.Toolkit.WMI;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using NetExamClient.Annotations;

namespace NetExamClient.Settings {
    /// <summary>
    /// Логика взаимодействия для ServiceSettingsForm.xaml
    /// </summary>
    public partial class ServiceSettingsForm : Window, INotifyPropertyChanged {

        /// <summary>
        /// Copying the handler to a local first means a handler removed between the null check and
        /// the call cannot cause a NullReferenceException.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ServiceSettingsForm() {
            InitializeComponent();
            Title = MainWindow.MainWindowTitle;
            // Reads the autorun registration of this assembly; going through the setter also
            // copies it into ServiceSettings.Current.RunAutomatically.
            RunAutomatically = AutorunManager.IsRegistered(typeof(ServiceSettingsForm).Assembly);
        }

        /// <summary>
        /// The default value comes from AutorunManager.IsRegistered() evaluated once, when the
        /// metadata is created; each form then overwrites it in its constructor.
        /// </summary>
        public static readonly DependencyProperty RunAutomaticallyProperty = DependencyProperty.Register(
                "RunAutomatically", typeof(bool), typeof(ServiceSettingsForm),
                new UIPropertyMetadata(AutorunManager.IsRegistered(), RunAutomaticallyPropertyChangedCallback));
        public bool RunAutomatically {
            get { return (bool)GetValue(RunAutomaticallyProperty); }
            // Setting from code writes the value to the shared settings before the dependency
            // property, so the two stay equal.
            set {
                ServiceSettings.Current.RunAutomatically = value;
                SetValue(RunAutomaticallyProperty, value);
            }
        }

        /// <summary>
        /// Changes made through the property system, such as a binding, bypass the CLR setter; the
        /// callback routes them through it so ServiceSettings.Current is updated too. The setter
        /// then sets the same value again, which is no change, so the callback does not run a
        /// second time.
        /// </summary>
        private static void RunAutomaticallyPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs) {
            var form = dependencyObject as ServiceSettingsForm;
            if (form != null) {
                form.RunAutomatically = (bool)dependencyPropertyChangedEventArgs.NewValue;
            }
        }

        /// <summary>
        /// Returns false after showing a message for the first failing field, checked in the order
        /// server name, workplace number, port; nothing is committed in that case.
        /// </summary>
        private bool Validate() {
            var language = Forward.Toolkit.Localization.Language.Instance;

            if (String.IsNullOrWhiteSpace(tbServerName.Text)) {
                MsgWindow.Show(this, language.Get("ServiceSettingsForm.Number", "Введите имя сервера."));
                return false;
            }

            // The workplace number must be an integer of at least 1: "0", "-3" and "abc" are
            // rejected, "5" passes; no upper limit is checked here.
            if (!int.TryParse(tbWorkPlaceNum.Text, out _) || int.Parse(tbWorkPlaceNum.Text) < 1) {
                MsgWindow.Show(this,
                                 language.Get("ServiceSettingsForm.OneTwo",
                                              "Номер рабочего места введен неверно. Введите значение от 1 до максимально допустимого для вашей лицензии."));
                return false;
            }
            // A port is a number from 1 to 65535.
            if (!int.TryParse(tbPort.Text, out var port) || port < 1 || port > 65535) {
                MsgWindow.Show(this, language.Get("ServiceSettingsForm.WrongPort", "Номер порта введен неверно."));
                return false;
            }
            return true;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e) {
            if (!Validate()) return;
            // Validation reads the text boxes, so the pending edits reach ServiceSettings.Current
            // only after it passes and before they are saved.
            bindGroup.CommitEdit();
            ServiceSettings.Current.SaveSettings();
            // Autorun follows the committed setting on every save: registered when true,
            // unregistered when false.
            if (ServiceSettings.Current.RunAutomatically)
                AutorunManager.Register(typeof(ServiceSettingsForm).Assembly);
            else
                AutorunManager.UnRegister(typeof(ServiceSettingsForm).Assembly);

            Close();
        }

        internal static string AddressString {
            get {
                return $@"net.tcp://{ServiceSettings.Current.ServerName}:{ServiceSettings.Current.Port}/NetExamService";
            }
        }

        /// <summary>
        /// True when any pending value in bindGroup differs from the committed setting, meaning
        /// there is something to cancel; the result is boxed as object.
        /// </summary>
        public object CanCancel {
            get {
                try {
                    return !bindGroup.GetValue(ServiceSettings.Current, "ServerName").Equals(ServiceSettings.Current.ServerName)
                        || Convert.ToInt32(bindGroup.GetValue(ServiceSettings.Current, "Port")) != ServiceSettings.Current.Port
                        || Convert.ToInt32(bindGroup.GetValue(ServiceSettings.Current, "WorkPlaceNum")) != ServiceSettings.Current.WorkPlaceNum
                        || !bindGroup.GetValue(ServiceSettings.Current, "RunAutomatically").Equals(ServiceSettings.Current.RunAutomatically);
                } catch (Exception) {
                    // A value that cannot be read or converted, such as port text "abc" failing
                    // Convert.ToInt32, counts as a change.
                    return true;
                }
            }
        }

        private void BtnTryConnect(object sender, RoutedEventArgs e) {

            if (!Validate()) return;
            // The edits are committed so AddressString uses them; they are not saved, so the
            // stored settings stay as they were unless Save follows.
            bindGroup.CommitEdit();
            try {
                using (var client = new NetExamServiceClient(AddressString)) {
                    // The server must confirm the workplace number for this machine's unique ID; a
                    // refusal is thrown and shown by the general catch with the workplace number
                    // appended.
                    if (client.CanInitialize(tbWorkPlaceNum.Text, MachineInfo.GetPCUniqueID())) {
                        tbTestResult.Text = Forward.Toolkit.Localization.Language.Instance.Get("ServiceSettingsForm.Connected", "Подключение установлено");
                        tbTestResult.Foreground = Brushes.Green;
                    } else
                        throw new Exception(LocalizableString.Create("SrvClient.NoRegister", "Сервер не подтвердил регистрацию рабочего места") + " " + tbWorkPlaceNum.Text);
                }
            } catch (System.ServiceModel.EndpointNotFoundException) {
                // An unreachable endpoint gets its own message; any other failure shows the
                // exception message after the localized prefix.
                tbTestResult.Foreground = Brushes.Red;
                tbTestResult.Text = Forward.Toolkit.Localization.Language.Instance.Get("ServiceSettingsForm.NoConnectServer", "Нет подключения к серверу");
            } catch (Exception exception) {
                tbTestResult.Foreground = Brushes.Red;
                tbTestResult.Text = Forward.Toolkit.Localization.Language.Instance.Get("ServiceSettingsForm.NoConnected", "Подключение не установлено: ") + exception.Message;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) {
            // Reloads the stored settings, discarding committed but unsaved values such as those
            // from a test connection, then pushes them back into the bound controls.
            ServiceSettings.Current.ReadSettings();
            ServiceSettings.Current.UpdateBindings();
            // Re-applies autorun from the reloaded settings and announces it to PropertyChanged
            // listeners.
            RunAutomatically = ServiceSettings.Current.RunAutomatically;
            OnPropertyChanged("RunAutomatically");
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Dragging this element with the left button moves the whole window.
            DragMove();
        }

        private void ServiceSettings_OnChanged(object sender, TextChangedEventArgs e) {
            // Each text edit re-announces CanCancel so bindings to it compute it again.
            OnPropertyChanged("CanCancel");
        }

        private void CbRunAutomatically_OnClick(object sender, RoutedEventArgs e) {
            // The check box raises no text change, so it needs the same re-announcement.
            OnPropertyChanged("CanCancel");
        }
    }
}
