// Stand-in for the shared exam-server contract (SharedNetExam): what the server tells a workplace
// about the student it assigned and the exam's rules.
using System;
using System.Runtime.Serialization;

namespace SharedNetExam.WCF
{
    [DataContract]
    public class ClientInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string CategoryName { get; set; }
        [DataMember] public string InspectorName { get; set; }
        [DataMember] public string TestTypeName { get; set; }
        [DataMember] public ETestProcedures TestProcedure { get; set; }
        [DataMember] public bool IsLimitedTime { get; set; }
        [DataMember] public TimeSpan TimeOut { get; set; }
        /// <summary>Errors allowed on the main ticket.</summary>
        [DataMember] public int ErrorCount { get; set; }
        [DataMember] public bool AllowAnswerAllQuestion { get; set; }
        [DataMember] public bool IsCanNewTicket { get; set; }
        [DataMember] public bool ShowErrors { get; set; }
        /// <summary>The student's answer to "is it you".</summary>
        [DataMember] public bool IsOk { get; set; }
    }

    /// <summary>The instruction pages the client has, in this order.</summary>
    public enum ETestProcedures
    {
        Old,
        InnerExamOld
    }

    public enum ClientTestingStatus
    {
        NotReady,
        WaitConfirmPersonalInfo,
        WaitStartExam,
        Testing,
        ProbationTesting,
        Done,
        Fail
    }
}
