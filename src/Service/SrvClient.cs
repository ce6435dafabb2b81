using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Forward.NetExam.Common;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Database;
using NetExamClient.Settings;
using SharedNetExam.WCF;

namespace NetExamClient.Service
{
    /// <summary>
    /// The link between the screens and the exam server. The server connection is made on first
    /// use, which starts registration and event polling; the server's events are turned into the
    /// MainWindow methods that show them.
    /// </summary>
    public static class SrvClient
    {
        private static readonly object _lock = new object();
        private static readonly List<Task> _pendingTasks = new List<Task>();
        private static NetExamServiceClient _client;

        /// <summary>
        /// The countdown of the current testing session, by the server's clock.
        /// </summary>
        private static DateTime _sessionStart;
        private static TimeSpan _sessionLength;

        private static NetExamServiceClient Client
        {
            get
            {
                lock (_lock)
                {
                    return _client ?? (_client = new NetExamServiceClient(ServiceSettingsForm.AddressString, new ServerEventHandlers()));
                }
            }
        }

        /// <summary>
        /// The student the server assigned to this workplace.
        /// </summary>
        public static ClientInfo ClientInfo { get; internal set; }

        public static TicketContract Ticket { get; internal set; }

        public static TicketContract TicketBonus { get; internal set; }

        public static event EventHandler TicketBonusAvailable;

        public static bool IsOpen => Client.IsConnected;

        /// <summary>
        /// The server's contract has no ticket-choice mode: every ticket is assigned by the
        /// server, so a new ticket is asked for by registering again.
        /// </summary>
        public static bool ExplicitTicketMode => false;

        public static bool NewTicketRequested { get; private set; }

        /// <summary>
        /// Fetches the ticket and its images; the returned task ends with them. The bonus ticket
        /// and its images follow, and TicketBonusAvailable is raised when they are in.
        /// </summary>
        public static Task LoadTicket()
        {
            var client = Client;
            var id = client.Id;
            var ticketLoad = Task.Run(() =>
            {
                Ticket = client.GetTicket(id);
                CacheImages(client.GetImagesHashes(id, false));
            });
            ticketLoad.ContinueWith(_ =>
            {
                TicketBonus = client.GetBonusTicket(id);
                CacheImages(client.GetImagesHashes(id, true));
                TicketBonusAvailable?.Invoke(null, EventArgs.Empty);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
            return ticketLoad;
        }

        /// <summary>
        /// With the local image cache on, images missing from it are fetched into it; otherwise
        /// they are fetched into memory.
        /// </summary>
        private static void CacheImages(List<Guid> hashes)
        {
            if (App.UsePreCachedImages)
                ImageService.Instance.EnsureImagesAreCached(hashes);
            else
                ImageService.Instance.Cache(GetImageByHash(hashes.ToArray()));
        }

        public static List<ImageContract> GetImageByHash(Guid[] hashes)
        {
            return Client.GetImagesByHash(hashes);
        }

        public static string GetDBPasswd()
        {
            return Client.GetDBPasswd();
        }

        /// <summary>
        /// Sends the answers in the background; during the bonus round they are marked bonus.
        /// </summary>
        public static void SendAnswer(IEnumerable<AnswerContract> answers)
        {
            var client = Client;
            var isBonus = LessonUtility.TryAgain;
            var send = Task.Run(() => client.SendUserAnswer(client.Id, isBonus, answers));
            lock (_pendingTasks)
            {
                _pendingTasks.Add(send);
            }
        }

        /// <summary>
        /// Waits until every answer sent so far has been delivered or has failed.
        /// </summary>
        public static void WaitTasks()
        {
            Task[] pending;
            lock (_pendingTasks)
            {
                pending = _pendingTasks.ToArray();
                _pendingTasks.Clear();
            }
            try
            {
                Task.WaitAll(pending);
            }
            catch (AggregateException exc)
            {
                ServiceSettings.LoggerWrite("SendAnswer failed: " + exc);
            }
        }

        /// <summary>
        /// Returns whether the server took the status; errors other than a missing server are
        /// thrown.
        /// </summary>
        public static bool SetClientStatus(ClientTestingStatus status)
        {
            var client = Client;
            client.SendClientStatus(client.Id, status);
            return client.IsConnected;
        }

        /// <summary>
        /// Starts the session clock: the ticket's time limit, or five minutes a block in the bonus
        /// round.
        /// </summary>
        public static void StartTestingSession()
        {
            _sessionLength = LessonUtility.TryAgain
                ? TimeSpan.FromMinutes(5 * LessonUtility.BonusBlocks.Count)
                : ClientInfo.TimeOut;
            _sessionStart = Client.ServerTime;
        }

        /// <summary>
        /// The time left by the server's clock, never below zero.
        /// </summary>
        public static TimeSpan GetTimeOut()
        {
            var left = _sessionLength - (Client.ServerTime - _sessionStart);
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }

        public static bool SendActiveBlocks()
        {
            var client = Client;
            client.SendActiveBonusBlock(client.Id, LessonUtility.BonusBlocks);
            return client.IsConnected;
        }

        public static void SetViewQuestion(QuestionContract question, bool value)
        {
            var client = Client;
            client.SetViewQuestion(client.Id, question.Id, LessonUtility.TryAgain, value);
        }

        /// <summary>
        /// Sends the student's answer to "is it you", set in ClientInfo.IsOk.
        /// </summary>
        public static void ItIsMe()
        {
            Client.ItIsMe(ClientInfo);
        }

        /// <summary>
        /// Asks the server for a new ticket by registering the workplace again.
        /// </summary>
        public static void Reregister()
        {
            var client = Client;
            client.Reregister(client.Id);
        }

        public static void RequestNewTicket()
        {
            NewTicketRequested = true;
            Reregister();
        }

        /// <summary>
        /// Stops the event polling.
        /// </summary>
        public static void Close()
        {
            lock (_lock)
            {
                (_client as IDisposable)?.Dispose();
                _client = null;
            }
        }

        private static string Text(string key, string defaultText)
        {
            return Forward.NetExam.Common.Language.Instance.Get(key, defaultText);
        }

        /// <summary>
        /// Turns the server's events into what the window shows.
        /// </summary>
        private sealed class ServerEventHandlers : IServerEventHandlers
        {
            public void OnStudentSet(ClientInfo studentDTO)
            {
                ServiceSettings.LoggerWrite("Server: student set");
                ClientInfo = studentDTO;
                Ticket = null;
                TicketBonus = null;
                NewTicketRequested = false;
                LessonUtility.NewLesson();
                MainWindow.Current.ExecuteItIsYou(studentDTO);
            }

            public void OnCloseAppRequest()
            {
                ServiceSettings.LoggerWrite("Server: close the program");
                MainWindow.Current.Shutdown();
            }

            public void OnSwitchPCOffRequest()
            {
                ServiceSettings.LoggerWrite("Server: switch the PC off");
                MainWindow.Current.Shutdown();
                Process.Start("shutdown", "/s /t 0");
            }

            public void OnInterruptExam(bool force)
            {
                ServiceSettings.LoggerWrite("Server: exam interrupted, force = " + force);
                MainWindow.Current.ExecuteDefault();
            }

            public void OnSessionFinished()
            {
                ServiceSettings.LoggerWrite("Server: session finished");
                MainWindow.Current.ExecuteDefault();
            }

            /// <summary>
            /// Whether the page from before a loss is saved and not yet brought back; used on the
            /// UI thread.
            /// </summary>
            private static bool _stateSaved;

            /// <summary>
            /// One loss is reported twice, by the polling thread and by the first call that fails,
            /// so the page is saved at the first only. Off the UI thread the work is queued, not
            /// waited for: the UI thread may be waiting for the failing call (WaitTasks).
            /// </summary>
            public void OnConnectionLost()
            {
                ServiceSettings.LoggerWrite("Server: connection lost");
                var window = MainWindow.Current;
                Action showLoss = () =>
                {
                    if (_stateSaved) return;
                    _stateSaved = true;
                    window.SaveState();
                    window.ExecuteDefault(Text("SrvClient.NoConnectServer", "Нет подключения к серверу."));
                };
                if (window.Dispatcher.CheckAccess()) showLoss();
                else window.BeginInvokeInUIThread(showLoss);
            }

            /// <summary>
            /// Brings back the page saved at the loss, once: a restore is reported twice as well.
            /// </summary>
            public void OnConnectionRestored()
            {
                ServiceSettings.LoggerWrite("Server: connection restored");
                var window = MainWindow.Current;
                window.BeginInvokeInUIThread(() =>
                {
                    if (!_stateSaved) return;
                    _stateSaved = false;
                    window.RestoreState();
                });
            }

            public void OnConnectionEstablished()
            {
                ServiceSettings.LoggerWrite("Server: connection established");
            }

            /// <summary>
            /// The workplace is ready for a student: the waiting page, with its own text in place
            /// of a connection message. A page saved at a loss is not brought back: the server has
            /// dropped that registration.
            /// </summary>
            public void OnRegistered()
            {
                ServiceSettings.LoggerWrite("Server: workplace registered");
                _stateSaved = false;
                MainWindow.Current.ExecuteDefault();
            }

            public void OnRegistrationRejected()
            {
                ServiceSettings.LoggerWrite("Server: registration rejected");
                MainWindow.Current.Dispatcher.Invoke(() =>
                    MsgWindow.Show(Text("SrvClient.NoRegister", "Сервер не подтвердил регистрацию рабочего места") + " " + ServiceSettings.Current.WorkPlaceNum, "", MsgWindowType.Ok));
                MainWindow.Current.Shutdown();
            }

            public void OnServerIsBusy()
            {
                ServiceSettings.LoggerWrite("Server: busy");
            }

            public void OnServerIsAvailable()
            {
                ServiceSettings.LoggerWrite("Server: available");
            }

            /// <summary>
            /// The server's new time left replaces the running countdown and the ticket's limit.
            /// </summary>
            public void OnTimeoutUpdated(TimeSpan timeout)
            {
                ServiceSettings.LoggerWrite("Server: time left " + timeout);
                if (ClientInfo != null)
                    ClientInfo.TimeOut = timeout;
                _sessionLength = timeout;
                _sessionStart = Client.ServerTime;
            }
        }
    }
}
