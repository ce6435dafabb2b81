namespace NetExamClient.NetExamSrvClient {

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public class NetExamServiceClient : System.ServiceModel.DuplexClientBase<INetExamService>, INetExamService {
		
		public NetExamServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
				base(callbackInstance) {
		}
		
		public NetExamServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
				base(callbackInstance, endpointConfigurationName) {
		}
		
		public NetExamServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
				base(callbackInstance, endpointConfigurationName, remoteAddress) {
		}
		
		public NetExamServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(callbackInstance, endpointConfigurationName, remoteAddress) {
		}
		
		public NetExamServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(callbackInstance, binding, remoteAddress) {
		}

		public bool Initialize(string ID) {
			return base.Channel.Initialize(ID);
		}
		
		public void ItIsMe(ClientInfo clientInfo) {
			base.Channel.ItIsMe(clientInfo);
		}
		
		public SharedNetExam.TicketContract GetTicket(string ID) {
			return base.Channel.GetTicket(ID);
		}
		
		public SharedNetExam.TicketContract GetBonusTicket(string ID) {
			return base.Channel.GetBonusTicket(ID);
		}
		
		public void SendUserAnswer(string ID, bool IsBonus, AnswerContract[] answers) {
			base.Channel.SendUserAnswer(ID, IsBonus, answers);
		}
		
		public void SendActiveBonusBlock(string ID, int[] Blocks) {
			base.Channel.SendActiveBonusBlock(ID, Blocks);
		}
		
		public void SendClientStatus(string ID, ClientTestiongStatus status) {
			base.Channel.SendClientStatus(ID, status);
		}
		
		public void Reregister(string ID) {
			base.Channel.Reregister(ID);
		}
		
		public void SetViewQuestion(string ID, System.Guid QuestionID, bool isBonus, bool value) {
			base.Channel.SetViewQuestion(ID, QuestionID, isBonus, value);
		}
		
		public TheoryChapterContract GetTheory(string ID) {
			return base.Channel.GetTheory(ID);
		}

		public void SetViewArticle(string ID, System.Guid ArticleID, bool value) {
			base.Channel.SetViewArticle(ID, ArticleID, value);
		}

		public void NotifyArticleRead(string ID) {
			base.Channel.NotifyArticleRead(ID);
		}

		public byte[] GetImage(System.Guid ID) {
			return base.Channel.GetImage(ID);
		}

		public void NotifyLearningFinished(string ID, LessonKind kind) {
			base.Channel.NotifyLearningFinished(ID, kind);
		}
	}
}
