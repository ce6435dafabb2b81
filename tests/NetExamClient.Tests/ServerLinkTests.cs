/*
 * Runs NetExamServiceClient, and also ClientConnectionCheckService, against an ExamServer hosted
 * on a free loopback port. EventRecorder takes the client's event callbacks and lets a test block
 * until a named callback arrives or 20 seconds pass. Each test makes its client through Connect,
 * which puts the workplace number into the shared settings first. xUnit builds a new class
 * instance, and so a new server, for each test; Dispose closes the client and then the server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using NetExamClient.Service;
using NetExamClient.Settings;
using NetExamCommonUI.Enums;
using NetExamServer;
using SharedNetExam.WCF;
using Xunit;

namespace NetExamClient.Tests
{
    /// <summary>
    /// Records the server events the client raises, for the test to wait on.
    /// </summary>
    internal sealed class EventRecorder : IServerEventHandlers
    {
        private readonly List<string> _calls = new List<string>();

        public ClientInfo Student { get; private set; }

        /// <summary>
        /// PulseAll wakes every waiter in WaitFor, and each one then checks for its own call.
        /// </summary>
        private void Record(string call)
        {
            lock (_calls)
            {
                _calls.Add(call);
                Monitor.PulseAll(_calls);
            }
        }

        /// <summary>Whether the event came within 20 seconds.</summary>
        public bool WaitFor(string call)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            lock (_calls)
            {
                while (!_calls.Contains(call))
                {
                    var left = deadline - DateTime.UtcNow;
                    // Monitor.Wait gives false once the time left runs out, and the list is
                    // checked one last time. A wake for some other call loops back with less time
                    // left.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_calls, left))
                        return _calls.Contains(call);
                }
                return true;
            }
        }

        /// <summary>
        /// Student is set before Record, so a test woken for OnStudentSet reads it already filled
        /// in.
        /// </summary>
        public void OnStudentSet(ClientInfo studentDTO) { Student = studentDTO; Record(nameof(OnStudentSet)); }
        public void OnCloseAppRequest() => Record(nameof(OnCloseAppRequest));
        public void OnSwitchPCOffRequest() => Record(nameof(OnSwitchPCOffRequest));
        public void OnInterruptExam(bool force) => Record(nameof(OnInterruptExam));
        public void OnConnectionLost() => Record(nameof(OnConnectionLost));
        public void OnConnectionEstablished() => Record(nameof(OnConnectionEstablished));
        public void OnServerIsBusy() => Record(nameof(OnServerIsBusy));
        public void OnServerIsAvailable() => Record(nameof(OnServerIsAvailable));
        public void OnRegistrationRejected() => Record(nameof(OnRegistrationRejected));
        public void OnSessionFinished() => Record(nameof(OnSessionFinished));
        public void OnTimeoutUpdated(TimeSpan timeout) => Record(nameof(OnTimeoutUpdated));
        public void OnRegistered() => Record(nameof(OnRegistered));
        public void OnConnectionRestored() => Record(nameof(OnConnectionRestored));
    }

    /// <summary>
    /// The server link against the stand-in server, started on a free loopback port with
    /// workplaces 1 to 3.
    /// </summary>
    public sealed class ServerLinkTests : IDisposable
    {
        private readonly int _port = FreePort();
        private readonly ExamServer _server;
        /// <summary>
        /// Holds only the last client Connect made; Dispose closes that one.
        /// </summary>
        private NetExamServiceClient _client;

        public ServerLinkTests()
        {
            // The server accepts workplaces 1 to 3; the tests use 9 as one it refuses.
            _server = new ExamServer(_port, new[] { 1, 2, 3 });
            _server.Start();
        }

        public void Dispose()
        {
            (_client as IDisposable)?.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused port. Stopping the listener frees that
        /// port for the server, or leaves it with nobody listening.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private EventRecorder Connect(int workPlaceNum, int port)
        {
            // The client's constructor takes no workplace number, so the number goes into the
            // shared settings before the client is made.
            ServiceSettings.Current.WorkPlaceNum = workPlaceNum;
            var recorder = new EventRecorder();
            _client = new NetExamServiceClient($"net.tcp://localhost:{port}/NetExamService", recorder);
            return recorder;
        }

        [Fact]
        public void RegisteredWorkplaceGetsItsStudentAndTicket()
        {
            var events = Connect(2, _port);
            Assert.True(events.WaitFor(nameof(IServerEventHandlers.OnRegistered)));

            // The assigned student reaches the client only through the events it fetches, hence
            // the wait before its fields are read.
            _server.AssignStudent(2, new ClientInfo { Name = "Ivanov", CategoryName = "B", IsLimitedTime = true, TimeOut = TimeSpan.FromMinutes(20), ErrorCount = 2 });
            Assert.True(events.WaitFor(nameof(IServerEventHandlers.OnStudentSet)));
            Assert.Equal("Ivanov", events.Student.Name);
            Assert.Equal("B", events.Student.CategoryName);
            Assert.Equal(TimeSpan.FromMinutes(20), events.Student.TimeOut);
            Assert.Equal(2, events.Student.ErrorCount);

            // The id passed is the workplace number as text.
            var ticket = _client.GetTicket("2");
            Assert.NotEmpty(ticket.Questions);
            // Every question carries exactly one right answer, and none comes back already chosen.
            Assert.All(ticket.Questions, q => Assert.Single(q.Answers, a => a.IsCurrect));
            Assert.DoesNotContain(ticket.Questions, q => q.IsAnswered);
        }

        [Fact]
        public void RefusedWorkplaceEndsInRegistrationRejected()
        {
            // Workplace 9 is not among the server's 1 to 3.
            var events = Connect(9, _port);
            Assert.True(events.WaitFor(nameof(IServerEventHandlers.OnRegistrationRejected)));
        }

        [Fact]
        public void NothingListeningEndsInConnectionLost()
        {
            // A second FreePort call gives a port nobody listens on, while _port still holds the
            // running server.
            var events = Connect(1, FreePort());
            Assert.True(events.WaitFor(nameof(IServerEventHandlers.OnConnectionLost)));

            // An answer that cannot reach the server fails for its sender, and is not dropped.
            Assert.ThrowsAny<CommunicationException>(() => _client.SendUserAnswer("1", false, new AnswerContract[0]));
        }

        [Fact]
        public void ConnectionCheckTellsConnectedRefusedAndNoServer()
        {
            var check = new ClientConnectionCheckService();

            // Workplace 1 is one the server accepts, so the check reports Success.
            Assert.Equal(EStatusConnection.Success, check.TryConnect("localhost", _port, 1).Status);

            var refused = check.TryConnect("localhost", _port, 9);
            Assert.Equal(EStatusConnection.Error, refused.Status);
            // The refusal's message names the workplace number.
            Assert.Contains(" 9", refused.Message);

            // A port with no server gives Error as well, the same status as a refusal.
            Assert.Equal(EStatusConnection.Error, check.TryConnect("localhost", FreePort(), 1).Status);
        }
    }
}
