/*
 * Backs the connection settings form by copying ServerName, Port, WorkPlaceNum and
 * RunAutomatically from ServiceSettings.Current into validated properties. The user can test a
 * connection through the injected IConnectionCheckService, and Save writes the edited values back.
 * Cancel reloads the values from the settings and is enabled only while some field differs from
 * them. Test and Save both run full validation first and show only the first error in a message
 * window.
 */
using Catel.Data;
using Catel.MVVM;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using NetExamClient.Settings;
using NetExamCommonUI;
using NetExamCommonUI.Enums;
using NetExamCommonUI.Services;
using System.Collections.Generic;
using System.Linq;

namespace NetExamClient.ViewModels
{
    public class ClientConnectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Values live in Catel's property store through these registrations; ValidateFields checks
        /// three of them by these keys.
        /// </summary>
        public static readonly PropertyData ServerNameProperty = RegisterProperty(nameof(ServerName), typeof(string));
        public static readonly PropertyData PortProperty = RegisterProperty(nameof(Port), typeof(int));
        public static readonly PropertyData WorkPlaceNumProperty = RegisterProperty(nameof(WorkPlaceNum), typeof(int));
        public static readonly PropertyData RunAutomaticallyProperty = RegisterProperty(nameof(RunAutomatically), typeof(bool));
        public static readonly PropertyData ConnectionResultProperty = RegisterProperty(nameof(ConnectionResult), typeof(ConnectionResult));

        #region Fields
        private ServiceSettings _serviceSettings;
        private IConnectionCheckService _connectService;
        private IMsgWindow _msgWindowService;
        #endregion

        #region Constructors
        public ClientConnectionViewModel(IConnectionCheckService connectService, IMsgWindow msgWindowService)
        {
            // The shared settings object is held by reference: Save mutates it in place, and
            // CanCancel compares the fields against it.
            _serviceSettings = ServiceSettings.Current;
            _connectService = connectService;
            _msgWindowService = msgWindowService;
            FillFieldsFromSettings();
            // Until the first test, the result carries the default status and a hint to press the
            // check button.
            ConnectionResult = new ConnectionResult(default(EStatusConnection), LocalizationService.Instance.GetValueOrDefault("SettingsWindow.TestResult", "Для проверки подключения нажмите на кнопку «Проверка подключения»"));

        }
        #endregion

        private Command _tryConnectCommand;
        public Command TryConnectCommand
        {
            get
            {
                return _tryConnectCommand ??
                    (_tryConnectCommand = new Command(TryConnect));
            }
        }
        private void TryConnect()
        {
            // Passing true forces validation to run again even when nothing changed, so stale
            // results are not used.
            Validate(true);
            if (GetValidationContext().HasErrors)
            {
                MsgWindow.Show(GetValidationContext().GetErrors().First().Message, string.Empty, MsgWindowType.Error);
                return;
            }
            // WorkPlaceNum goes in as the single extra parameter, which the check service turns
            // into a string; for example, 3 becomes "3".
            ConnectionResult = _connectService.TryConnect(ServerName, Port, WorkPlaceNum);
        }

        private Command _cancelCommand;
        public Command CancelCommand
        {
            get
            {
                return _cancelCommand ??
                    (_cancelCommand = new Command(Cancel, CanCancel));
            }
        }

        private void Cancel()
        {
            FillFieldsFromSettings();
            // After the reload the fields match the settings, so the command's enabled state is
            // refreshed and Cancel becomes unavailable.
            CancelCommand.RaiseCanExecuteChanged();
        }

        private bool CanCancel()
        {
            // For example, with 8000 saved and the Port field edited to 8001, this returns true
            // and Cancel is enabled.
            return ServerName != _serviceSettings.ServerName ||
                   Port != _serviceSettings.Port ||
                   RunAutomatically != _serviceSettings.RunAutomatically ||
                   WorkPlaceNum != _serviceSettings.WorkPlaceNum;
        }

        private Command _saveCommand;
        public Command SaveCommand
        {
            get
            {
                return _saveCommand ??
                    (_saveCommand = new Command(Save));
            }
        }

        private async void Save()
        {
            Validate(true);
            if (GetValidationContext().HasErrors)
            {
                MsgWindow.Show(GetValidationContext().GetErrors().First().Message, string.Empty, MsgWindowType.Error);
                return;
            }
            // Invalid input returns above, so only validated values reach the shared settings
            // before they are persisted.
            _serviceSettings.ServerName = ServerName;
            _serviceSettings.Port = Port;
            _serviceSettings.WorkPlaceNum = WorkPlaceNum;
            _serviceSettings.RunAutomatically = RunAutomatically;

            _serviceSettings.SaveSettings();
            // The fields now equal the saved settings, so Cancel is disabled.
            CancelCommand.RaiseCanExecuteChanged();

            // The view model is saved first and then closed with a true result.
            await SaveViewModelAsync();
            await CloseViewModelAsync(true);
        }

        #region Properties
        public string ServerName
        {
            get { return GetValue<string>(ServerNameProperty); }
            set { SetValue(ServerNameProperty, value); }
        }

        public int Port
        {
            get { return GetValue<int>(PortProperty); }
            set { SetValue(PortProperty, value); }
        }

        public int WorkPlaceNum
        {
            get { return GetValue<int>(WorkPlaceNumProperty); }
            set { SetValue(WorkPlaceNumProperty, value); }
        }

        public bool RunAutomatically
        {
            get { return GetValue<bool>(RunAutomaticallyProperty); }
            set { SetValue(RunAutomaticallyProperty, value); }
        }

        public ConnectionResult ConnectionResult
        {
            get { return GetValue<ConnectionResult>(ConnectionResultProperty); }
            set { SetValue(ConnectionResultProperty, value); }
        }
        #endregion properties

        #region Private methods
        private void FillFieldsFromSettings()
        {
            ServerName = _serviceSettings.ServerName;
            Port = _serviceSettings.Port;
            WorkPlaceNum = _serviceSettings.WorkPlaceNum;
            RunAutomatically = _serviceSettings.RunAutomatically;
        }

        protected override void ValidateFields(List<IFieldValidationResult> validationResults)
        {
            if (string.IsNullOrWhiteSpace(ServerName))
            {
                validationResults.Add(FieldValidationResult.CreateError(ServerNameProperty, Language.Instance.Get("SettingsWindow.Number", "Введите имя сервера.")));
            }

            // Accepts only the valid TCP port range: 0 or 70000 are rejected, while 1 and 65535
            // pass.
            if (Port < 1 || Port > 65535)
            {
                validationResults.Add(FieldValidationResult.CreateError(PortProperty, Language.Instance.Get("SettingsWindow.WrongPort", "Номер порта введен неверно.")));
            }

            // Only the lower bound is checked here, so any positive number passes this validation.
            if (WorkPlaceNum < 1)
            {
                validationResults.Add(FieldValidationResult.CreateError(WorkPlaceNumProperty, Language.Instance.Get("ClientConnectionForm.OneTwo", "Номер рабочего места введен неверно. Введите значение от 1 до максимально допустимого для вашей лицензии.")));
            }
        }
        #endregion private methods
    }
}
