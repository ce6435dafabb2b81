// Part of the stand-in exam server (it stands in for the real exam server, which cannot be had here):
// the WCF service the workplaces call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using SharedNetExam;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;

namespace NetExamServer
{
    /// <summary>One instance serves all calls; every access to the records holds _sync.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class NetExamService : INetExamService
    {
        private readonly object _sync = new object();
        private readonly Dictionary<int, WorkplaceRecord> _workplaces;
        private readonly ExamData _data = new ExamData();
        private readonly string _dbPassword;
        private readonly Action<string> _log;
        private int _futureId;

        internal NetExamService(IEnumerable<int> workplaces, string dbPassword, Action<string> log)
        {
            _workplaces = workplaces.Distinct().ToDictionary(n => n, n => new WorkplaceRecord(n));
            _dbPassword = dbPassword;
            _log = log;
        }

        internal IReadOnlyList<int> Workplaces => _workplaces.Keys.OrderBy(n => n).ToList();

        internal void Enqueue(int workplace, EventBase evt, ClientInfo student = null)
        {
            lock (_sync)
            {
                var record = Find(workplace) ?? throw new ArgumentException($"There is no workplace {workplace}.");
                if (student != null)
                    record.Student = student;
                record.PendingEvents.Add(evt);
            }
        }

        internal WorkplaceRecord Record(int workplace)
        {
            lock (_sync)
                return (Find(workplace) ?? throw new ArgumentException($"There is no workplace {workplace}.")).Copy();
        }

        private WorkplaceRecord Find(int workplace) =>
            _workplaces.TryGetValue(workplace, out var record) ? record : null;

        private WorkplaceRecord Find(string id) => int.TryParse(id, out var n) ? Find(n) : null;

        /// <summary>Runs a change to the record of workplace id; calls from unknown ids are only logged.</summary>
        private void Update(string id, string what, Action<WorkplaceRecord> change)
        {
            lock (_sync)
            {
                var record = Find(id);
                if (record != null)
                    change(record);
                else
                    _log($"{what} from unknown workplace '{id}' ignored");
            }
        }

        // Registration. The client tells refusals apart by the exception type in the fault.

        public bool Initialize(string computerName, string pcUniqueId)
        {
            if (!int.TryParse(computerName, out var number) || number <= 0)
            {
                _log($"registration refused: '{computerName}' is not a workplace number");
                throw new ArgumentOutOfRangeException(nameof(computerName), computerName, "The workplace number must be a positive integer.");
            }
            lock (_sync)
            {
                var record = Find(number);
                if (record == null)
                {
                    _log($"registration refused: no workplace {number}");
                    throw new UnauthorizedAccessException($"There is no workplace {number}.");
                }
                if (record.PcId != null && record.PcId != pcUniqueId)
                {
                    _log($"registration refused: workplace {number} is registered by PC {record.PcId}");
                    throw new AmbiguousMatchException($"Workplace {number} is already registered by another PC.");
                }
                if (record.PcId == null)
                    _log($"workplace {number} registered by PC {pcUniqueId}");
                record.PcId = pcUniqueId;
                return true;
            }
        }

        public bool CanInitialize(string computerName, string pcUniqueId)
        {
            lock (_sync)
            {
                var record = Find(computerName);
                return record != null && (record.PcId == null || record.PcId == pcUniqueId);
            }
        }

        public void Unregister(string id) => Update(id, "Unregister", r =>
        {
            r.PcId = null;
            _log($"workplace {r.Number} unregistered");
        });

        public void Reregister(string id) => Update(id, "Reregister", r =>
        {
            r.ReregisterRequests++;
            _log($"workplace {r.Number} asks for a new ticket");
        });

        public EventBase[] GetEvents(string id)
        {
            lock (_sync)
            {
                var record = Find(id);
                if (record == null)
                    return new EventBase[0];
                var events = record.PendingEvents.ToArray();
                record.PendingEvents.Clear();
                return events;
            }
        }

        // What the workplaces report.

        public void ItIsMe(ClientInfo clientInfo)
        {
            lock (_sync)
            {
                var matches = _workplaces.Values.Where(r => r.Student != null && r.Student.Name == clientInfo?.Name).ToList();
                foreach (var record in matches)
                {
                    record.Confirmations.Add(clientInfo);
                    _log($"workplace {record.Number}: {clientInfo.Name} {(clientInfo.IsOk ? "confirmed" : "did not confirm")}");
                }
                if (matches.Count == 0)
                    _log($"ItIsMe from '{clientInfo?.Name}', who is assigned to no workplace, ignored");
            }
        }

        public void SendClientStatus(string id, ClientTestingStatus status) => Update(id, "SendClientStatus", r =>
        {
            r.Statuses.Add(status);
            _log($"workplace {r.Number}: status {status}");
        });

        public void SendUserAnswer(string id, bool isBonus, IEnumerable<AnswerContract> answers) =>
            Update(id, "SendUserAnswer", r => r.Answers.AddRange((answers ?? Enumerable.Empty<AnswerContract>()).Select(a =>
                new SentAnswer { QuestionId = a.QuestionId, Num = a.Num, IsUserSelected = a.IsUserSelected, IsBonus = isBonus })));

        public void SendActiveBonusBlock(string id, List<int> blocks) =>
            Update(id, "SendActiveBonusBlock", r => r.BonusBlocks.Add(blocks?.ToList() ?? new List<int>()));

        public void SetViewQuestion(string id, Guid questionID, bool isBonus, bool value) =>
            Update(id, "SetViewQuestion", r => r.ViewedQuestions.Add(new ViewedQuestion { QuestionId = questionID, IsBonus = isBonus, Value = value }));

        public void ResetTimer(string id) => Update(id, "ResetTimer", r => r.TimerResets++);

        // Tickets and images: the same for every workplace, a fresh copy each call.

        public TicketContract GetTicket(string id) => _data.Ticket(bonus: false);

        public TicketContract GetBonusTicket(string id) => _data.Ticket(bonus: true);

        public List<Guid> GetImagesHashes(string id, bool bonusTicket) => _data.ImageHashes(bonusTicket);

        public List<ImageContract> GetImages(string id, bool bonusTicket) => _data.Images(_data.ImageHashes(bonusTicket));

        public List<ImageContract> GetImage(Guid[] guids, bool bonusTicket) => _data.Images(guids);

        public List<ImageContract> GetImagesByHash(Guid[] imageHashes) => _data.Images(imageHashes);

        // The contract's asynchronous pairs; they complete at once.

        public IAsyncResult BeginGetTicket(string id, AsyncCallback callback, object asyncState) =>
            Completed(GetTicket(id), callback, asyncState);

        public TicketContract EndGetTicket(IAsyncResult result) => ((Task<TicketContract>)result).Result;

        public IAsyncResult BeginGetImages(string id, bool bonusTicket, AsyncCallback callback, object asyncState) =>
            Completed(GetImages(id, bonusTicket), callback, asyncState);

        public List<ImageContract> EndGetImages(IAsyncResult result) => ((Task<List<ImageContract>>)result).Result;

        private static IAsyncResult Completed<T>(T value, AsyncCallback callback, object asyncState)
        {
            var source = new TaskCompletionSource<T>(asyncState);
            source.SetResult(value);
            callback?.Invoke(source.Task);
            return source.Task;
        }

        // The rest.

        public DateTime ServerTime => DateTime.Now;

        public string GetDBPasswd() => _dbPassword;

        public void Ping() { }

        public int GetFutureId() => Interlocked.Increment(ref _futureId);
    }
}
