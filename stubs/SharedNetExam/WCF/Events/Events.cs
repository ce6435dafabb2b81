// Stand-in for the shared exam-server contract (SharedNetExam): the events a workplace fetches
// with GetEvents.
using System;
using System.Runtime.Serialization;
using SharedNetExam.WCF;

namespace SharedNetExam.WCF.Events
{
    [DataContract]
    [KnownType(typeof(AssignStudentEvent))]
    [KnownType(typeof(CloseClientAppEvent))]
    [KnownType(typeof(SwitchPCOffEvent))]
    [KnownType(typeof(InterruptExamEvent))]
    [KnownType(typeof(SessionFinishedEvent))]
    [KnownType(typeof(UpdateTimerEvent))]
    public abstract class EventBase
    {
    }

    [DataContract]
    public class AssignStudentEvent : EventBase
    {
        [DataMember] public ClientInfo Student { get; set; }
    }

    [DataContract]
    public class CloseClientAppEvent : EventBase
    {
    }

    [DataContract]
    public class SwitchPCOffEvent : EventBase
    {
    }

    [DataContract]
    public class InterruptExamEvent : EventBase
    {
        [DataMember] public bool Force { get; set; }
    }

    [DataContract]
    public class SessionFinishedEvent : EventBase
    {
    }

    [DataContract]
    public class UpdateTimerEvent : EventBase
    {
        [DataMember] public TimeSpan Timeout { get; set; }
    }
}
