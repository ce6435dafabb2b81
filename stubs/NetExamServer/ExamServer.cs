// Part of the stand-in exam server (it stands in for the real exam server, which cannot be had here):
// the host that Program and the tests start.
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using SharedNetExam;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;

namespace NetExamServer
{
    /// <summary>
    /// Hosts INetExamService on net.tcp://localhost:{port}/NetExamService, queues events for the
    /// workplaces and keeps what they send.
    /// </summary>
    public sealed class ExamServer : IDisposable
    {
        public const int DefaultPort = 8733;
        public const string DefaultDbPassword = "netexam";

        private readonly NetExamService _service;
        private ServiceHost _host;
        private MonoTcpListenerFix _monoFix;

        public ExamServer(int port, IEnumerable<int> workplaces, string dbPassword = DefaultDbPassword)
        {
            Address = new Uri($"net.tcp://localhost:{port}/NetExamService");
            _service = new NetExamService(workplaces, dbPassword, message => Log?.Invoke(message));
        }

        public Uri Address { get; }

        /// <summary>The workplace numbers the server has, in order.</summary>
        public IReadOnlyList<int> Workplaces => _service.Workplaces;

        /// <summary>Where registrations, statuses and confirmations are reported; null for none.</summary>
        public Action<string> Log { get; set; }

        public void Start()
        {
            var host = new ServiceHost(_service);
            // Mono listens on every interface for a "localhost" address; the listen address keeps it on loopback.
            var listenUri = new UriBuilder(Address) { Host = IPAddress.Loopback.ToString() }.Uri;
            host.AddServiceEndpoint(typeof(INetExamService), SrvParams.SrvBinding, Address, listenUri);
            var debug = host.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debug == null)
                host.Description.Behaviors.Add(debug = new ServiceDebugBehavior());
            // The client reads registration refusals from the exception type in the fault.
            debug.IncludeExceptionDetailInFaults = true;
            try
            {
                host.Open();
            }
            catch
            {
                host.Abort();
                throw;
            }
            _host = host;
            _monoFix = new MonoTcpListenerFix(host);
        }

        public void Dispose()
        {
            var host = _host;
            _host = null;
            if (host == null)
                return;
            _monoFix.Dispose();
            try
            {
                host.Close(TimeSpan.FromSeconds(2));
            }
            catch (Exception)
            {
                host.Abort();
            }
        }

        // Events for a workplace; it fetches them with GetEvents. An unknown workplace throws ArgumentException.

        public void AssignStudent(int workplace, ClientInfo student) =>
            _service.Enqueue(workplace, new AssignStudentEvent { Student = student }, student);

        public void CloseApp(int workplace) => _service.Enqueue(workplace, new CloseClientAppEvent());

        public void SwitchPCOff(int workplace) => _service.Enqueue(workplace, new SwitchPCOffEvent());

        public void InterruptExam(int workplace, bool force) => _service.Enqueue(workplace, new InterruptExamEvent { Force = force });

        public void FinishSession(int workplace) => _service.Enqueue(workplace, new SessionFinishedEvent());

        public void UpdateTimer(int workplace, TimeSpan timeLeft) => _service.Enqueue(workplace, new UpdateTimerEvent { Timeout = timeLeft });

        /// <summary>A copy of what the workplace has sent so far.</summary>
        public WorkplaceRecord Record(int workplace) => _service.Record(workplace);
    }
}
