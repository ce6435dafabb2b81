/*
 * Wraps a WCF channel factory to the exam server and exposes the server contract as plain blocking
 * calls, each of which opens a fresh channel through CallServer, runs one operation and closes it
 * again. Every public method maps endpoint-not-found and timeout failures onto the shared
 * IsConnected flag through OnConnectionLost and OnConnectionEstablished, which raise the matching
 * handler callbacks once per transition. When event handlers are supplied, a background thread
 * loops in ManageServerSideEvents: it re-checks or performs registration, then polls the server
 * for queued events and dispatches them to the handlers on pool threads. The registration status
 * and connection flag are shared between that thread and the public callers, and Dispose stops the
 * thread before closing the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using Forward.Toolkit;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.WMI;
using SharedNetExam;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;
using System.Diagnostics;
using NetExamClient.Properties;
using System.Security.Cryptography.X509Certificates;
using NetExamClient.Settings;
using System.Reflection;


namespace NetExamClient.Service
{
    /// <summary>
    /// Implements INetExamService.
    /// </summary>
    public class NetExamServiceClient : INetExamService, IDisposable
    {
        /// <summary>
        /// Receives every connection, registration and server-event callback. InvokeHandlers uses
        /// it without a null check; only the polling thread reaches that code, and that thread is
        /// started only when this field is non-null.
        /// </summary>
        private readonly IServerEventHandlers _eventHandlers;
        /// <summary>
        /// Workplace number as text, captured once here and used as the id for event polling and
        /// the registration check; TryRegister re-reads the setting on each call instead.
        /// </summary>
        private readonly string _id;
        /// <summary>
        /// Set by Dispose, or by the polling loop after registration has been refused too often;
        /// the loop tests it with a zero wait at the top of every pass.
        /// </summary>
        private readonly ManualResetEventSlim _eventsThreadStopEvent = new ManualResetEventSlim(false);
        private readonly Thread _serverSideEventsThread;
        /// <summary>
        /// Base for the polling call's operation timeout, which GetServerSideEvents scales by 1.5:
        /// 3 s becomes 4.5 s.
        /// </summary>
        private readonly TimeSpan _serverSideEventsFetchTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Shared between the polling thread and public callers. Only NotRegistered (the default)
        /// and Success are ever assigned, so "not NotRegistered" means registered.
        /// </summary>
        private RegistrationStatus _registrationStatus;

        /// <summary>
        /// The factory is built lazily, so a malformed address or certificate problem surfaces on
        /// the first CallServer rather than here. Without handlers no polling thread runs and
        /// registration happens only through explicit calls.
        /// </summary>
        internal NetExamServiceClient(string addressString, IServerEventHandlers eventHandlers = null)
        {
            _eventHandlers = eventHandlers;
            _id = ServiceSettings.Current.WorkPlaceNum.ToString();

            // Built on first use from the shared binding, the address with its DNS identity, and
            // the client certificate; CallServer rebuilds it once if it has been disposed.
            _service = new LazyEx<ChannelFactory<INetExamService>>(() =>
            {
                var cf = new ChannelFactory<INetExamService>(SrvParams.SrvBinding, CreateEndpointAddress(addressString));
                InitializeCredentials(cf.Credentials);
                return cf;
            });
            if (_eventHandlers != null)
            {
                NullObject.Do(this as ICommunicationObject, x =>
                {
                    x.Closed += OnChannelCorrupted;
                    x.Faulted += OnChannelCorrupted;
                });
                // Background thread, so it never keeps the process alive on shutdown; Dispose
                // still stops it explicitly.
                _serverSideEventsThread = new Thread(ManageServerSideEvents) { IsBackground = true };
                _serverSideEventsThread.Start();
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Signals the loop, then waits up to 1000 ms for it. The loop may be sleeping up to 1000
        /// ms or inside a poll of up to 4.5 s, so the join can expire and the thread is aborted.
        /// The factory is closed only if a call ever created it.
        /// </summary>
        void IDisposable.Dispose()
        {
            _eventsThreadStopEvent.Set();
            var tmpThread = _serverSideEventsThread;
            if (tmpThread != null && !tmpThread.Join(1000))
                tmpThread.Abort();
            if (_service.IsValueCreated)
                _service.Value.CloseSafe();
        }

        #endregion IDisposable Members

        #region INetExamService Members

        /// <summary>
        /// Starts false and is changed only by OnConnectionEstablished and OnConnectionLost, which
        /// fire their callbacks only on an actual change of this value.
        /// </summary>
        public bool IsConnected { get; private set; }
        
        public string Id { get { return _id; } }

        /// <summary>
        /// Registers the workplace with the server and rethrows every failure. Not-found and
        /// timeout failures also mark the connection lost first, while a success marks it
        /// established, which resets the registration status unless it is already Success.
        /// </summary>
        public bool Initialize(string computerName, string pcUniqueId)
        {
            try
            {
                var ret = false;
                CallServer(x =>
                {
                    // Runs after the channel is open, so each call holds the channel for at least
                    // half a second before sending the request.
                    Thread.Sleep(500);
                    ret = x.Initialize(computerName, pcUniqueId);
                });
                OnConnectionEstablished();
                return ret;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("Initialize", exc);
                throw;
            }
        }
        /// <summary>
        /// Same pattern as Initialize, asking the server whether registration is possible. Failures
        /// always propagate to the caller.
        /// </summary>
        [DebuggerStepThrough]
        public bool CanInitialize(string computerName, string pcUniqueId)
        {
            try
            {
                var ret = false;
                CallServer(x =>
                {
                    Thread.Sleep(500);
                    ret = x.CanInitialize(computerName, pcUniqueId);
                });
                OnConnectionEstablished();
                return ret;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("Initialize", exc);
                throw;
            }
        }

        /// <summary>
        /// One of a group of notification calls (with Unregister, SendActiveBonusBlock,
        /// SendClientStatus, Reregister, SetViewQuestion, Ping and ResetTimer) that return normally
        /// when no endpoint is found, but still rethrow timeouts and any other error.
        /// </summary>
        public void ItIsMe(ClientInfo clientInfo)
        {
            try
            {
                CallServer(x => x.ItIsMe(clientInfo));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] ItIsMe: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] ItIsMe: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("ItIsMe", exc);
                throw;
            }
        }

        /// <summary>
        /// Returns silently when no endpoint is reachable; only the IsConnected flag and the log
        /// record the failed attempt.
        /// </summary>
        public void Unregister(string id)
        {
            try
            {
                CallServer(x => x.Unregister(id));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Unregister: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Unregister: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("Unregister", exc);
                throw;
            }
        }

        /// <summary>
        /// Returns whatever the server sends, including null. A success here does not call
        /// OnConnectionEstablished, so it never flips IsConnected back to true.
        /// </summary>
        public string GetDBPasswd()
        {
            try
            {
                string passwd = null;
                CallServer(x => passwd = x.GetDBPasswd());
                return passwd;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetDBPasswd", exc);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other send calls, this one rethrows endpoint-not-found too, so a lost answer
        /// submission always reaches the caller as an exception.
        /// </summary>
        public void SendUserAnswer(string id, bool isBonus, IEnumerable<AnswerContract> answers)
        {
            try
            {
                CallServer(x => x.SendUserAnswer(id, isBonus, answers));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] SendUserAnswer: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] SendUserAnswer: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SendUserAnswer", exc);
                throw;
            }
        }

        /// <summary>
        /// Copies the server's result into a fresh list, so the caller never gets null. A null
        /// reply makes AddRange throw ArgumentNullException, which is logged and rethrown.
        /// </summary>
        public List<SharedNetExam.WCF.ImageContract> GetImages(string id, bool bonusTicket)
        {
            NLoggerWrapper.Log("[{0}] GetImages", ServiceSettings.Current.WorkPlaceNum);


            var images = new List<ImageContract>();
            try
            {
                CallServer(x=>images.AddRange(x.GetImages(id, bonusTicket)));
                OnConnectionEstablished();
                return images;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] GetImages: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] GetImages: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SendActiveBonusBlock", exc);
                throw;
            }
        }

        public IAsyncResult BeginGetImages(string id, bool bonusTicket, AsyncCallback callback, object asyncState)
        {
            throw new Exception("BeginGetImages");
        }

        public List<ImageContract> EndGetImages(IAsyncResult result)
        {
            throw new Exception("EndGetImages");
        }

        /// <summary>
        /// Same copy-into-new-list pattern as GetImages. The returned hashes can be compared
        /// locally before fetching images with GetImage or GetImagesByHash.
        /// </summary>
        public List<Guid> GetImagesHashes(string id, bool bonusTicket)
        {
            try
            {
                NLoggerWrapper.Log("[{0}] GetImagesHashes", ServiceSettings.Current.WorkPlaceNum);
                var hashes = new List<Guid>();
                CallServer(x => hashes.AddRange(x.GetImagesHashes(id, bonusTicket)));
                OnConnectionEstablished();
                return hashes;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] GetImagesHashes: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] GetImagesHashes: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SendActiveBonusBlock", exc);
                throw;
            }
        }

        /// <summary>
        /// Fetches the images for the given ids and returns them in a new list; an empty id array
        /// yields whatever the server returns for it.
        /// </summary>
        public List<ImageContract> GetImage(Guid[] guids, bool bonusTicket)
        {
            try
            {
                var images = new List<ImageContract>();
                CallServer(x => images.AddRange(x.GetImage(guids, bonusTicket)));
                OnConnectionEstablished();
                return images;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] GetImage: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] GetImage: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SendActiveBonusBlock", exc);
                throw;
            }
        }

        /// <summary>
        /// The first log line is written before the call on every attempt; a missing endpoint is
        /// swallowed after only updating the connection state.
        /// </summary>
        public void SendActiveBonusBlock(string id, List<int> blocks)
        {
            try
            {
                NLoggerWrapper.Log("[{0}] SendActiveBonusBlock: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                CallServer(x => x.SendActiveBonusBlock(id, blocks));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] SendActiveBonusBlock: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SendActiveBonusBlock", exc);
                throw;
            }
        }

        /// <summary>
        /// Status reports are dropped when no endpoint is found. A timeout still propagates, so the
        /// caller sees it only when the server is reachable but slow.
        /// </summary>
        public void SendClientStatus(string id, ClientTestingStatus status)
        {
            try
            {
                CallServer(x => x.SendClientStatus(id, status));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] SendClientStatus: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] SendClientStatus: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SendClientStatus", exc);
                throw;
            }
        }

        /// <summary>
        /// Follows the notification pattern: missing endpoint is swallowed, timeouts and other
        /// errors are rethrown.
        /// </summary>
        public void Reregister(string id)
        {
            try
            {
                CallServer(x => x.Reregister(id));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Reregister: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Reregister: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("Reregister", exc);
                throw;
            }
        }
        /// <summary>
        /// Marks a question as viewed or not for the given ticket kind, with the same
        /// swallow-on-no-endpoint handling.
        /// </summary>
        public void SetViewQuestion(string id, Guid questionID, bool isBonus, bool value)
        {
            try
            {
                CallServer(x => x.SetViewQuestion(id, questionID, isBonus, value));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] SetViewQuestion: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] SetViewQuestion: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("SetViewQuestion", exc);
                throw;
            }
        }

        /// <summary>
        /// Falls back to the local clock when no endpoint is found, so callers cannot tell a server
        /// time from a local one. A timeout still throws.
        /// </summary>
        public DateTime ServerTime
        {
            get
            {
                try
                {
                    // The local time is only a placeholder; the server's value overwrites it when
                    // the call completes.
                    DateTime ret = DateTime.Now;
                    CallServer(x => ret = x.ServerTime);
                    OnConnectionEstablished();
                    return ret;
                }
                catch (EndpointNotFoundException)
                {
                    NLoggerWrapper.Log("[{0}] ServerTime.get: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                    OnConnectionLost();
                    return DateTime.Now;
                }
                catch (TimeoutException)
                {
                    NLoggerWrapper.Log("[{0}] ServerTime: timeout", ServiceSettings.Current.WorkPlaceNum);
                    OnConnectionLost();
                    throw;
                }
                catch (Exception exc)
                {
                    NLoggerWrapper.Error("ServerTime.get", exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Lightweight reachability probe. Success flips IsConnected to true and a missing endpoint
        /// flips it to false without throwing, so calling it in a loop drives the connection
        /// callbacks.
        /// </summary>
        [DebuggerStepThrough]
        public void Ping()
        {
            try
            {
                CallServer(x => x.Ping());
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Ping: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Ping: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("Ping", exc);
                throw;
            }
        }

        /// <summary>
        /// Asks the server to reset the timer for this client id, with the notification-style error
        /// handling.
        /// </summary>
        public void ResetTimer(string id)
        {
            try
            {
                CallServer(x => x.ResetTimer(id));
                OnConnectionEstablished();
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] ResetTimer: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] ResetTimer: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("ResetTimer", exc);
                throw;
            }
        }

        /// <summary>
        /// Returns 0 when no endpoint is found, the same as the initial value, so 0 cannot
        /// distinguish an unreachable server from a server reply of 0. Success does not update
        /// IsConnected.
        /// </summary>
        public int GetFutureId()
        {
            try
            {
                int featureId = 0;
                CallServer(x => featureId = x.GetFutureId());
                return featureId;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] GetFutureId: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] GetFutureId: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetFutureId", exc);
                throw;
            }
            // Reached only through the swallowed endpoint-not-found branch; every other path
            // returns or throws first.
            return 0;
        }

        /// <summary>
        /// Explicit implementation, so callers need an INetExamService reference. The polling loop
        /// calls the channel's GetEvents directly through GetServerSideEvents instead.
        /// </summary>
        EventBase[] INetExamService.GetEvents(string id)
        {
            EventBase[] events = null;
            try
            {
                CallServer(channel => events = channel.GetEvents(id));
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetEvents", exc);
                throw;
            }
            return events;
        }

        #endregion INetExamService Members

        #region Server Communication

        /// <summary>
        /// Poll loop run on the background thread. Each pass re-validates registration after an
        /// outage, registers if needed, then fetches events. Outcomes set the next sleep: 100 ms
        /// normally, 1000 ms after a missing endpoint or refused registration, 0 after a timeout,
        /// and 500 ms after other communication errors. The local flags make each lost, busy or
        /// available callback fire once per change.
        /// </summary>
        private void ManageServerSideEvents()
        {
            int negativeResultsCounter = 0;
            var lostConnection = false;
            var serverIsBusy = false;

            // Local copies of the fields for use in the loop and in the lambdas queued to the
            // pool.
            var handlers = _eventHandlers;
            var stopEvent = _eventsThreadStopEvent;
            // Decremented after comparison on every Rejected or Misconfigurated result and never
            // reset. Values 5 down to 0 retry with a 1000 ms pause, so the seventh such result
            // (seeing -1) reports rejection and stops the loop.
            var unsuccessfulRegistrationLimit = 5;
            while (!stopEvent.Wait(0))
            {
                try
                {
                    // Default pause between passes; the branches below override it.
                    var timeout = 100;
                    try
                    {
                        // If the client is registered check if its registration still alive
                        if (lostConnection && _registrationStatus != RegistrationStatus.NotRegistered)
                        {
                            // Runs only on the first pass after an outage. It asks CanInitialize
                            // with this workplace id and the CPU id whether the server still holds
                            // the registration.
                            NLoggerWrapper.Log("Checking if client is still registered...");
                            // Then we check, if the client registration is still alive.
                            var needToRegister = false;
                            // A true reply means the server would accept a new registration, which
                            // is read as the old one having been dropped.
                            CallServer(x => needToRegister = x.CanInitialize(_id, MachineInfo.GetCPUId()));

                            if (needToRegister)
                            {
                                NLoggerWrapper.Log("Client registration was purged. New registration required.");
                                _registrationStatus = RegistrationStatus.NotRegistered;
                            }
                            else
                            {
                                NLoggerWrapper.Log("Client is still registred. Registration status: " + _registrationStatus.ToString());
                                if (_registrationStatus == RegistrationStatus.Success)
                                {
                                    // Queued to the pool so a slow handler cannot delay the
                                    // polling thread.
                                    ThreadPool.QueueUserWorkItem(o => handlers.OnConnectionRestored());
                                }
                            }
                        }

                        // If we still need to register, we're going to do that
                        if (_registrationStatus == RegistrationStatus.NotRegistered)
                        {
                            // Rejected and Misconfigurated leave the status NotRegistered, so the
                            // next pass tries again. AlreadyRegistered is also retried after the
                            // default 100 ms.
                            switch (TryRegister())
                            {
                                case RegistrationStatus.Rejected:
                                case RegistrationStatus.Misconfigurated:
                                    if (unsuccessfulRegistrationLimit-- < 0)
                                    {
                                        // Called synchronously on the polling thread, and setting
                                        // the stop event ends the loop after this pass's sleep.
                                        handlers.OnRegistrationRejected();
                                        stopEvent.Set();
                                    }
                                    else
                                    {
                                        timeout = 1000;
                                    }
                                    break;
                                case RegistrationStatus.AlreadyRegistered:
                                    _registrationStatus = RegistrationStatus.NotRegistered;
                                    break;
                                case RegistrationStatus.Success:
                                    // Invoked on the polling thread before the status changes, so
                                    // the handler still observes the old status through any calls
                                    // it makes.
                                    handlers.OnRegistered();
                                    _registrationStatus = RegistrationStatus.Success;
                                    break;
                            }
                        }

                        // We ask the server, if we have any orders.
                        if (_registrationStatus != RegistrationStatus.NotRegistered)
                            GetServerSideEvents();

                        // Any pass that gets this far counts as a success, clearing the busy and
                        // lost states raised earlier.
                        negativeResultsCounter = 0;
                        if (serverIsBusy)
                        {
                            serverIsBusy = false;
                            ThreadPool.QueueUserWorkItem(o => handlers.OnServerIsAvailable());
                        }
                        if (lostConnection)
                        {
                            lostConnection = false;
                        }
                    }
                    catch (EndpointNotFoundException exc)
                    {
                        // EndpointNotFoundException derives from CommunicationException, so it
                        // must be caught before the general communication branch to keep its 1000
                        // ms back-off.
                        NLoggerWrapper.Error("GetServerSideEvents", exc);
                        serverIsBusy = false;
                        ++negativeResultsCounter;

                        if (!lostConnection)
                        {
                            lostConnection = true;
                            ThreadPool.QueueUserWorkItem(o => handlers.OnConnectionLost());
                        }

                        timeout = 1000;
                    }
                    catch (TimeoutException exc)
                    {
                        NLoggerWrapper.Error("TimeoutException", exc);
                        if (!serverIsBusy)
                        {
                            serverIsBusy = true;
                            // A run of timeouts raises OnServerIsBusy only once; the first
                            // successful pass clears the flag and raises OnServerIsAvailable.
                            ThreadPool.QueueUserWorkItem(o => handlers.OnServerIsBusy());
                        }
                        
                        // It is already passed at least _serverSideEventsFetchTimeout, so no need to wait.
                        timeout = 0;
                    }
                    catch (CommunicationException exc)
                    {
                        NLoggerWrapper.Error("CommunicationException", exc);
                        serverIsBusy = false;

                        // Only this one HResult is treated as a lost connection with a 1000 ms
                        // pause; any other communication failure, including an unrecognised
                        // registration fault rethrown by TryRegister, retries after 500 ms without
                        // changing the connection state.
                        if (exc.HResult == unchecked((int)0x80131501))
                        {
                            timeout = 1000;
                            if (!lostConnection)
                            {
                                lostConnection = true;
                                ThreadPool.QueueUserWorkItem(o => handlers.OnConnectionLost());
                            }
                        }
                        else
                        {
                            timeout = 500;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Catch-all keeps the thread alive on any other failure, retrying after
                        // 100 ms.
                        NLoggerWrapper.Error("Exception", exc);
                        Trace.WriteLine(exc);
                        timeout = 100;
                    }
                    // One sleep per pass, after the outcome has set the timeout. A stop request is
                    // therefore noticed only after this delay.
                    Thread.Sleep(timeout);
                }
                catch (NullReferenceException exc)
                {
                    // Catches a NullReferenceException raised by the catch blocks or the sleep
                    // itself; exceptions from the pass body were already handled by the inner
                    // catches.
                    NLoggerWrapper.Error("NullReferenceException", exc);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Lazily created channel factory shared by every call. InvalidateValue lets CallServer
        /// replace it after disposal.
        /// </summary>
        private readonly LazyEx<ChannelFactory<INetExamService>> _service;

        /// <summary>
        /// Creates, opens, uses and closes a separate channel for each call, so no channel state
        /// survives between calls. Failures while opening always surface as
        /// EndpointNotFoundException, even when the open timed out. Only a timeout during the
        /// executor reaches callers as TimeoutException. A positive timeout overrides the binding's
        /// operation timeout for this one channel.
        /// </summary>
        private void CallServer(Action<INetExamService> executor, TimeSpan? timeout = null)
        {
            INetExamService client;
            try
            {
                client = _service.Value.CreateChannel();
            }
            catch (ObjectDisposedException)
            {
                // Rebuilds the factory once; if the new factory also fails, the exception
                // propagates unchanged.
                _service.InvalidateValue();
                client = _service.Value.CreateChannel();
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Mono's channel connects here, and a refused connection means no endpoint.
                throw new EndpointNotFoundException();
            }
            var channel = (ICommunicationObject)client;
            try
            {
                if (timeout.HasValue && timeout.Value > TimeSpan.Zero)
                    ((IContextChannel)client).OperationTimeout = timeout.Value;

                // Opening explicitly makes connection failures happen here, where they can be
                // mapped, rather than inside the executor.
                channel.Open();
            }
            catch (EndpointNotFoundException)
            {
                // Aborting instead of closing, since a channel that failed to open cannot be
                // closed gracefully.
                channel.Abort();
                throw new EndpointNotFoundException();
            }
            catch (TimeoutException)
            {
                channel.Abort();
                throw new EndpointNotFoundException();
            }

            // Exceptions from the executor, including timeouts and faults, propagate after the
            // finally block releases the channel.
            try
            {
                executor(client);

            }
            finally
            {
                channel.CloseSafe();
            }
        }

        /// <summary>
        /// Registers using the current workplace number and the PC unique id, and maps server
        /// faults to statuses by the server-side exception type name: ArgumentOutOfRange to
        /// Misconfigurated, UnauthorizedAccess or a false reply to Rejected, and AmbiguousMatch to
        /// AlreadyRegistered. Any other fault is rethrown; a rethrow from this catch block bypasses
        /// the sibling catch-all, so it is not logged here.
        /// </summary>
        [DebuggerStepThrough]
        private RegistrationStatus TryRegister()
        {
            try
            {
                var res = false;
                CallServer(x => res = x.Initialize(ServiceSettings.Current.WorkPlaceNum.ToString(), MachineInfo.GetPCUniqueID()));

                return res ? RegistrationStatus.Success : RegistrationStatus.Rejected;
            }
            catch (FaultException<ExceptionDetail> exc)
            {
                switch (exc.Detail.Type)
                {
                    case "System.ArgumentOutOfRangeException":
                        return RegistrationStatus.Misconfigurated;
                    case "System.UnauthorizedAccessException":
                        return RegistrationStatus.Rejected;
                    case "System.Reflection.AmbiguousMatchException":
                        return RegistrationStatus.AlreadyRegistered;
                    default:
                        throw;
                }
            }
            catch (EndpointNotFoundException)
            {
                // Called from the polling thread, so this can raise the handlers' OnConnectionLost
                // synchronously there, in addition to the loop's own queued notification.
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("TryRegister", exc);
                throw;
            }
        }

        /// <summary>
        /// Polls once for pending events with a 4.5 s operation timeout (3 s times 1.5) and hands
        /// any non-empty batch to InvokeHandlers on a pool thread. All failures are logged and
        /// rethrown so ManageServerSideEvents can classify them.
        /// </summary>
        private void GetServerSideEvents()
        {
            var timeout = _serverSideEventsFetchTimeout;
            try
            {
                CallServer(channel =>
                {
                    NullObject.Do(channel.GetEvents(_id), x =>
                    {
                        if (x.Any())
                        {
                            // Dispatch happens after the channel is closed, so handler work never
                            // holds the server connection open.
                            ThreadPool.QueueUserWorkItem(_ => InvokeHandlers(x));
                        }
                    });
                }, TimeSpan.FromTicks((long)(timeout.Ticks * 1.5)));
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetServerSideEvents", exc);
                throw;
            }
        }

        /// <summary>
        /// Folds the batch into one multicast delegate in arrival order, then runs it on yet
        /// another pool thread. Event types not matched below are skipped silently. Because it is a
        /// single multicast delegate, an exception in one handler stops the later ones in the same
        /// batch.
        /// </summary>
        private void InvokeHandlers(IEnumerable<EventBase> result)
        {
            // Invokator combines the invocators of all received event handlers.
            Action invokator = () => { };

            foreach (var evt in result)
            {
                var assignStudentEvent = evt as AssignStudentEvent;
                if (assignStudentEvent != null)
                {
                    // Each captured variable is declared inside the loop body, so every lambda
                    // keeps its own event instance.
                    invokator += () => _eventHandlers.OnStudentSet(assignStudentEvent.Student);
                    continue;
                }
               
                var closeClientAppEvent = evt as CloseClientAppEvent;
                if (closeClientAppEvent != null)
                {
                    invokator += () => _eventHandlers.OnCloseAppRequest();
                    continue;
                }

                var switchPCOffEvent = evt as SwitchPCOffEvent;
                if (switchPCOffEvent != null)
                {
                    invokator += () => _eventHandlers.OnSwitchPCOffRequest();
                    continue;
                }
              
                var interruptExamEvent = evt as InterruptExamEvent;
                if (interruptExamEvent != null)
                {
                    invokator += () => _eventHandlers.OnInterruptExam(interruptExamEvent.Force);
                    continue;
                }
               
                var sessionFinishedEvent = evt as SessionFinishedEvent;
                if (sessionFinishedEvent != null)
                {
                    invokator += () => _eventHandlers.OnSessionFinished();
                    continue;
                }
                
                var updateTimerEvent = evt as UpdateTimerEvent;
                if (updateTimerEvent != null)
                {
                    invokator += () => _eventHandlers.OnTimeoutUpdated(updateTimerEvent.Timeout);
                    continue;
                }
            }

            // Deferring invocation of the event handlers to a pool thread.
            ThreadPool.QueueUserWorkItem(o => invokator());
        }

        /// <summary>
        /// True for Windows versions below 6.0.
        /// </summary>
        private static bool IsWindowsXP => Environment.OSVersion.Version < new Version(6, 0);

        /// <summary>
        /// Loads the embedded client certificate and accepts a server certificate that is either
        /// trusted directly or chains to a trusted root, without revocation checks. Used when the
        /// lazy factory is built.
        /// </summary>
        public static void InitializeCredentials(ClientCredentials clientCredentials)
        {
            // On systems below version 6.0 the key is loaded into the machine key store rather
            // than the user store.
            clientCredentials.ClientCertificate.Certificate = IsWindowsXP
                ? new X509Certificate2(Resources.cert, "", X509KeyStorageFlags.MachineKeySet)
                : new X509Certificate2(Resources.cert);

            clientCredentials.ServiceCertificate.Authentication.CertificateValidationMode =
                X509CertificateValidationMode.PeerOrChainTrust;
            clientCredentials.ServiceCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;
        }

        /// <summary>
        /// Throws UriFormatException for a malformed address. Because the factory is lazy, that
        /// happens on the first server call.
        /// </summary>
        public static EndpointAddress CreateEndpointAddress(string remoteAddress)
        {
            // The server certificate must carry this DNS identity for WCF to accept the endpoint.
            var identity = EndpointIdentity.CreateDnsIdentity("NetExamSrv");
            return new EndpointAddress(new Uri(remoteAddress), identity);
        }

        #endregion Server Communication

        #region Channel events handling

        private void OnChannelCorrupted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fires OnConnectionLost only on a true-to-false change, so repeated failures notify once
        /// per outage.
        /// </summary>
        private void OnConnectionLost()
        {
            if (IsConnected)
            {
                IsConnected = false;
                NullObject.Do(_eventHandlers, x => x.OnConnectionLost());
            }
        }

        /// <summary>
        /// On a false-to-true change, a client that was registered gets OnConnectionRestored. Any
        /// other status is reset to NotRegistered and OnConnectionEstablished is raised, which lets
        /// the polling loop register on its next pass. Handlers run synchronously on the calling
        /// thread.
        /// </summary>
        internal void OnConnectionEstablished()
        {
            if (!IsConnected)
            {
                IsConnected = true;
                if (_registrationStatus == RegistrationStatus.Success)
                {
                    NullObject.Do(_eventHandlers, x => x.OnConnectionRestored());
                }
                else
                {
                    _registrationStatus = RegistrationStatus.NotRegistered;
                    NullObject.Do(_eventHandlers, x => x.OnConnectionEstablished());
                }

            }
        }

        #endregion Channel events handling

        /// <summary>
        /// Lets other code in the assembly force the disconnected state; it has an effect only
        /// while IsConnected is true.
        /// </summary>
        internal void RaiseConnectionLost()
        {
            OnConnectionLost();
        }

        public IAsyncResult BeginGetTicket(string id, AsyncCallback callback, object asyncState)
        {
            throw new Exception("BeginGetTicket");
        }

        public SharedNetExam.WCF.TicketContract EndGetTicket(IAsyncResult result)
        {
            throw new Exception("EndGetTicket");
        }

        /// <summary>
        /// Returns the server's ticket as is, possibly null. Success does not update IsConnected,
        /// while missing-endpoint and timeout failures clear it before the exception is rethrown.
        /// </summary>
        public SharedNetExam.WCF.TicketContract GetTicket(string id)
        {
            TicketContract ticket = null;
            try
            {
                CallServer(x => ticket = x.GetTicket(id));
                return ticket;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetTicket", exc);
                throw;
            }
        }

        /// <summary>
        /// Same handling as GetTicket, for the bonus ticket.
        /// </summary>
        public SharedNetExam.WCF.TicketContract GetBonusTicket(string id)
        {
            try
            {
                TicketContract ticket = null;
                CallServer(x => ticket = x.GetBonusTicket(id));
                return ticket;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetBonusTicket", exc);
                throw;
            }
        }

        /// <summary>
        /// Returns the server's list unchanged, so unlike GetImage the result can be null.
        /// </summary>
        public List<ImageContract> GetImagesByHash(Guid[] imageHashes)
        {
            try
            {
                List<ImageContract> imageContract = null;
                CallServer(x => imageContract = x.GetImagesByHash(imageHashes));
                return imageContract;
            }
            catch (EndpointNotFoundException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: no endpoint", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (TimeoutException)
            {
                NLoggerWrapper.Log("[{0}] Initialize: timeout", ServiceSettings.Current.WorkPlaceNum);
                OnConnectionLost();
                throw;
            }
            catch (Exception exc)
            {
                NLoggerWrapper.Error("GetImagesByHash", exc);
                throw;
            }
        }


        /// <summary>
        /// Result of a registration attempt. Only NotRegistered and Success are ever stored in the
        /// field; Rejected, Misconfigurated and AlreadyRegistered only steer the polling loop's
        /// switch.
        /// </summary>
        private enum RegistrationStatus
        {
            NotRegistered,
            Success,
            Rejected,
            Misconfigurated,
            AlreadyRegistered,
        }
    }
}
