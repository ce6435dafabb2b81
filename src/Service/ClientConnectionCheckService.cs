/*
 * Checks whether the client can reach the server and get its workplace accepted, and turns every
 * outcome into a ConnectionResult with a localized message instead of an exception. TryConnect
 * builds a net.tcp address from the server name and port and opens a NetExamServiceClient on it.
 * It then asks CanInitialize whether the workplace number, together with this machine's unique ID,
 * is accepted. A refusal is thrown on purpose so that it ends up in the general catch as an error
 * result.
 */
using System;
using System.ServiceModel;
using System.Windows;
using Forward.NetExam.Common;
using Forward.Toolkit.Localization;
using Forward.Toolkit.WMI;
using Forward.Toolkit.WPF;
using NetExamCommonUI;
using NetExamCommonUI.Enums;
using NetExamCommonUI.Services;
using SharedNetExam.WCF;
using Language = Forward.NetExam.Common.Language;

namespace NetExamClient.Service
{
    /// <summary>
    /// Класс, предназначенный для проверки возможности установления соединения с сервером.
    /// </summary>
    public class ClientConnectionCheckService : IConnectionCheckService
    {
        private string CreateConnectionString(string serverName, int port)
        {
            return $"net.tcp://{serverName}:{port}/NetExamService";
        }

        /// <summary>
        /// Проверяет возможность установить соединение с сервером.
        /// </summary>
        /// <param name="serverName">Имя сервера.</param>
        /// <param name="port">Порт подключения.</param>
        /// <param name="additionalParameters">Дополнительные параметры</param>
        /// <returns>Возвращает результат проверки подключения.</returns>
        public ConnectionResult TryConnect(string serverName, int port, params object[] additionalParameters)
        {
            // The first extra parameter is the workplace number. It is read before the try block,
            // so a missing or null first parameter throws to the caller instead of becoming an
            // error result.
            string workPlaceNum = additionalParameters[0].ToString();

            try
            {
                string connectionString = CreateConnectionString(serverName, port);
                using (var sc = new NetExamServiceClient(connectionString))
                {
                    // The server can answer without accepting this workplace and machine ID pair,
                    // so reaching the endpoint alone does not count as success.
                    if (sc.CanInitialize(workPlaceNum, MachineInfo.GetPCUniqueID()))
                        return new ConnectionResult(EStatusConnection.Success, Language.Instance.Get("SettingsWindow.Connected", "Подключение установлено"));
                    else
                        throw new Exception(LocalizableString.Create("SrvClient.NoRegister", "Сервер не подтвердил регистрацию рабочего места") + $" {workPlaceNum}");
                }
            }
            catch (EndpointNotFoundException)
            {
                // An unreachable endpoint gets its own message, without exception details.
                return new ConnectionResult(EStatusConnection.Error, Language.Instance.Get("SettingsWindow.NoConnectServer", "Нет подключения к серверу"));
            }
            catch (Exception ex)
            {
                // All other failures, including the refusal thrown above, append the exception
                // message to the localized prefix.
                return new ConnectionResult(EStatusConnection.Error, Language.Instance.Get("SettingsWindow.NoConnected", "Подключение не установлено: ") + ex.Message);
            }
        }
    }
}
