// Part of the stand-in exam server (it stands in for the real exam server, which cannot be had here):
// what one workplace has told the server.
using System;
using System.Collections.Generic;
using System.Linq;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;

namespace NetExamServer
{
    /// <summary>
    /// What a workplace sent, in order of arrival. ExamServer.Record hands out a copy, so reading it
    /// needs no locking.
    /// </summary>
    public sealed class WorkplaceRecord
    {
        public WorkplaceRecord(int number) { Number = number; }

        public int Number { get; }
        /// <summary>The PC id it registered with; null while not registered.</summary>
        public string PcId { get; internal set; }
        /// <summary>The student last assigned to it; ItIsMe calls are matched to it by Name.</summary>
        public ClientInfo Student { get; internal set; }
        public List<ClientTestingStatus> Statuses { get; private set; } = new List<ClientTestingStatus>();
        public List<SentAnswer> Answers { get; private set; } = new List<SentAnswer>();
        /// <summary>ItIsMe calls; IsOk tells whether the student confirmed.</summary>
        public List<ClientInfo> Confirmations { get; private set; } = new List<ClientInfo>();
        /// <summary>Each SendActiveBonusBlock call's block numbers.</summary>
        public List<List<int>> BonusBlocks { get; private set; } = new List<List<int>>();
        public List<ViewedQuestion> ViewedQuestions { get; private set; } = new List<ViewedQuestion>();
        public int ReregisterRequests { get; internal set; }
        public int TimerResets { get; internal set; }

        /// <summary>Events not yet fetched with GetEvents.</summary>
        internal List<EventBase> PendingEvents { get; } = new List<EventBase>();

        internal WorkplaceRecord Copy()
        {
            var copy = (WorkplaceRecord)MemberwiseClone();
            copy.Statuses = Statuses.ToList();
            copy.Answers = Answers.ToList();
            copy.Confirmations = Confirmations.ToList();
            copy.BonusBlocks = BonusBlocks.Select(b => b.ToList()).ToList();
            copy.ViewedQuestions = ViewedQuestions.ToList();
            return copy;
        }
    }

    public sealed class SentAnswer
    {
        public Guid QuestionId { get; set; }
        public int Num { get; set; }
        public bool IsUserSelected { get; set; }
        public bool IsBonus { get; set; }

        public override string ToString() =>
            $"{(IsBonus ? "bonus " : "")}{QuestionId} #{Num}{(IsUserSelected ? " chosen" : "")}";
    }

    public sealed class ViewedQuestion
    {
        public Guid QuestionId { get; set; }
        public bool IsBonus { get; set; }
        public bool Value { get; set; }

        public override string ToString() => $"{(IsBonus ? "bonus " : "")}{QuestionId} = {Value}";
    }
}
