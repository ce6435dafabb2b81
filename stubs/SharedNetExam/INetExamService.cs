// Stand-in for the shared exam-server contract (SharedNetExam): the operations that
// NetExamClient.Service.NetExamServiceClient implements and the stand-in server hosts.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SharedNetExam.WCF;
using SharedNetExam.WCF.Events;

namespace SharedNetExam
{
    [ServiceContract]
    public interface INetExamService
    {
        /// <summary>Registers the workplace; a refusal comes back as a fault with the exception type.</summary>
        [OperationContract]
        bool Initialize(string computerName, string pcUniqueId);

        /// <summary>True when the workplace may (still) register.</summary>
        [OperationContract]
        bool CanInitialize(string computerName, string pcUniqueId);

        [OperationContract]
        void ItIsMe(ClientInfo clientInfo);

        [OperationContract]
        void Unregister(string id);

        [OperationContract]
        string GetDBPasswd();

        [OperationContract]
        void SendUserAnswer(string id, bool isBonus, IEnumerable<AnswerContract> answers);

        [OperationContract]
        List<ImageContract> GetImages(string id, bool bonusTicket);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetImages(string id, bool bonusTicket, AsyncCallback callback, object asyncState);

        List<ImageContract> EndGetImages(IAsyncResult result);

        [OperationContract]
        List<Guid> GetImagesHashes(string id, bool bonusTicket);

        [OperationContract]
        List<ImageContract> GetImage(Guid[] guids, bool bonusTicket);

        [OperationContract]
        void SendActiveBonusBlock(string id, List<int> blocks);

        [OperationContract]
        void SendClientStatus(string id, ClientTestingStatus status);

        [OperationContract]
        void Reregister(string id);

        [OperationContract]
        void SetViewQuestion(string id, Guid questionID, bool isBonus, bool value);

        DateTime ServerTime { [OperationContract] get; }

        [OperationContract]
        void Ping();

        [OperationContract]
        void ResetTimer(string id);

        [OperationContract]
        int GetFutureId();

        [OperationContract]
        EventBase[] GetEvents(string id);

        [OperationContract]
        TicketContract GetTicket(string id);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetTicket(string id, AsyncCallback callback, object asyncState);

        TicketContract EndGetTicket(IAsyncResult result);

        [OperationContract]
        TicketContract GetBonusTicket(string id);

        [OperationContract]
        List<ImageContract> GetImagesByHash(Guid[] imageHashes);
    }
}
