/*
 * Declares thirteen callbacks for server-driven events, covering connection, registration, exam
 * interruption, session end, timeout changes, shutdown requests and student assignment.
 */
using System;
using SharedNetExam.WCF;

namespace NetExamClient
{
    internal interface IServerEventHandlers
    {
        void OnStudentSet(ClientInfo studentDTO);
        void OnCloseAppRequest();
        void OnSwitchPCOffRequest();
        void OnInterruptExam(bool force);
        void OnConnectionLost();
        void OnConnectionEstablished();
        void OnServerIsBusy();
        void OnServerIsAvailable();
        void OnRegistrationRejected();
        void OnSessionFinished();
        void OnTimeoutUpdated(TimeSpan timeout);
        void OnRegistered();
        void OnConnectionRestored();
    }
}
