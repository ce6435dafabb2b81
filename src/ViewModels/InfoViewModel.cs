/*
 * Drives the info screen shown before an exam starts. When the server client raises its ItIsYou or
 * Info event, it fills in the student, terminal, date and a local HTML page address, then starts a
 * ticket download. A continuation on that download caches question images and then either clears
 * the status or reports a connection error. StartExam is enabled only after that download has
 * finished without fault or cancellation and while no previous page is set; running it marks the
 * client info OK and calls ItIsMe. The back command only raises OnPrevPageEvent, and only while a
 * previous page exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Forward.NetExam.Common;
using Forward.Toolkit.Extensions;
using NetExamClient.Converters;
using NetExamClient.Service;
using NLog;
using SharedNetExam;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    public class InfoViewModel : ViewModelBase
    {
        private static readonly ILogger s_logger = LogManager.GetCurrentClassLogger();
				private readonly IPrevCurrentPageService _prevCurrentPageService;
				private readonly ISrvClient _srvClient;
				public event EventHandler OnPrevPageEvent;
				/// <summary>
				/// Task of the most recent ticket download. Each ShowInfoAndDownloadTicket call
				/// replaces it, and StartExam and its can-execute check read it.
				/// </summary>
				private Task _ticketLoad;
				#region Target

        public static readonly PropertyData WebAddressProperty = RegisterProperty("WebAddress", typeof(Uri));
        public static readonly PropertyData StudentNameProperty = RegisterProperty("StudentName", typeof(string));
				public static readonly PropertyData StudentCategoryProperty = RegisterProperty("StudentCategory", typeof(string));
				public static readonly PropertyData StudentBirthdayProperty = RegisterProperty("StudentBirthday", typeof(DateTime));
        public static readonly PropertyData TerminalNumberProperty = RegisterProperty("TerminalNumber", typeof(int));
        public static readonly PropertyData TodayDateProperty = RegisterProperty("TodayDate", typeof(DateTime));
        public static readonly PropertyData StatusProperty = RegisterProperty("Status", typeof(string));
				
				public Uri WebAddress
				{
					get { return GetValue<Uri>(WebAddressProperty); }
					set { SetValue(WebAddressProperty, value); }
				}

        public string StudentName
        {
            get { return GetValue<string>(StudentNameProperty); }
            set { SetValue(StudentNameProperty, value); }
        }

				public string StudentCategory
				{
					get { return GetValue<string>(StudentCategoryProperty); }
					set { SetValue(StudentCategoryProperty, value); }
				}

				public DateTime StudentBirthday
				{
					get { return GetValue<DateTime>(StudentBirthdayProperty); }
					set { SetValue(StudentBirthdayProperty, value); }
				}

        public int TerminalNumber
        {
            get { return GetValue<int>(TerminalNumberProperty); }
            set { SetValue(TerminalNumberProperty, value); }
        }

        public DateTime TodayDate
        {
            get { return GetValue<DateTime>(TodayDateProperty); }
            set { SetValue(TodayDateProperty, value); }
        }

        public string Status
        {
            get { return GetValue<string>(StatusProperty); }
            // The stored status is always upper case, so "Загрузка данных..." is kept as "ЗАГРУЗКА
            // ДАННЫХ...".
            set { SetValue(StatusProperty, value.ToUpper()); }
        }

        #endregion

        public override string Title { get { return "InfoViewModel view model."; } }

        /// <summary>
        /// Gets the StartExam command.
        /// </summary>
        private Command _startExamCommandCommand;
        public Command StartExam
        {
            get
            {
                return _startExamCommandCommand ?? (_startExamCommandCommand = new Command(
                    StartExamCommand,
                    CanStartExamCommand));
            }
        }

        /// <summary>
        /// Method to invoke when the StartExam command is executed.
        /// </summary>
        private void StartExamCommand()
        {
            // Wait blocks the calling thread until the download ends and rethrows a faulted task's
            // exception as an AggregateException. The continuation therefore runs only after a
            // completed download, and on a pool thread.
            _ticketLoad.Wait();
            _ticketLoad.ContinueWith(task =>
            {
                _srvClient.ClientInfo.IsOk = true;
                _srvClient.ItIsMe();
            });
        }

        /// <summary>
        /// Method to check whether the StartExam command can be executed.
        /// </summary>
        /// <returns><c>true</c> if the command can be executed; otherwise <c>false</c></returns>
        private bool CanStartExamCommand()
        {
          // All of these must hold: no previous page, client info present, and the download
          // completed with no fault and no cancellation.
          return _prevCurrentPageService.PrevCurrentPage == null && _srvClient.ClientInfo != null && _ticketLoad.IsCompleted && !_ticketLoad.IsFaulted && !_ticketLoad.IsCanceled;
        }

        private Command _goToPrevWindowCommandCommand;
        public Command GoToPrevWindowCommandCommand
        {
            get
            {
                return _goToPrevWindowCommandCommand ?? (_goToPrevWindowCommandCommand = new Command(
                    GoToPrevWindowCommand,
                    CanGoToPrevWindowCommand));
            }
        }
        /// <summary>
        /// Method to invoke when the PrevWindowCommand command is executed.
        /// </summary>
        private void GoToPrevWindowCommand()
        {
              OnOnPrevPageEvent();
        }

        /// <summary>
        /// Method to check whether the PrevWindowCommand command can be executed.
        /// </summary>
        /// <returns><c>true</c> if the command can be executed; otherwise <c>false</c></returns>
        private bool CanGoToPrevWindowCommand()
        {
            return _prevCurrentPageService.PrevCurrentPage != null;
        }

        public InfoViewModel(IPrevCurrentPageService prevCurrentPageService)
        {
			_prevCurrentPageService = prevCurrentPageService;
			// The client is resolved from Catel's service locator, not injected. Both
			// subscriptions below route to the same refresh, so either server event reloads the
			// screen and restarts the download.
			_srvClient = ServiceLocator.Default.ResolveType<ISrvClient>();
            _srvClient.ExecuteItIsYou += OnExecuteItIsYou;
            _srvClient.ExecuteInfo += OnExecuteInfo;
        }
				
        private Task BeginDownloadTickets()
        {
	        // A full garbage collection is forced, then a new lesson is started, before the
	        // download begins.
	        GC.Collect();
	        LessonUtility.NewLesson();

	        return _srvClient.LoadTicket();
        }

				private void OnExecuteItIsYou(ClientInfo clientinfo)
				{
					ShowInfoAndDownloadTicket();
				}

				private void OnExecuteInfo()
				{
					ShowInfoAndDownloadTicket();
				}

				private void ShowInfoAndDownloadTicket()
				{
					Status = Language.Instance.Get("Info.Loading", "Загрузка данных...");
					TerminalNumber = _srvClient.WorkPlaceNum;
					TodayDate = DateTime.Now;
					// The page name is picked by the numeric value of TestProcedure, which must be
					// 0 to 6. For example, value 2 gives "Info/DOPOG.html", and values 0 and 1
					// both give "Info/Exam.html".
					var urls = new[] { "Exam", "Exam", "DOPOG", "Custom", "Custom", "InnerExamOld", "InnerExamNew" };
					var url = String.Format("Info/{0}.html", urls[(Int32)SrvClient.ClientInfo.TestProcedure]);
					// For non-exam runs of the two inner procedures, the page becomes
					// Info/Old.html or Info/New.html instead.
					if(!SrvClient.ClientInfo.IsExam)
					{
						if (SrvClient.ClientInfo.TestProcedure == e_test_procedures.InnerOldExam ||
						    SrvClient.ClientInfo.TestProcedure == e_test_procedures.InnerNewExam)
						{
							urls = new[] { "Old", "New" };
							url = String.Format("Info/{0}.html", urls[SrvClient.ClientInfo.TestProcedure == e_test_procedures.InnerOldExam ? 0 : 1]);
						}
					}
					// The relative page path is combined with the entry assembly's directory, so
					// WebAddress is an absolute file URI beside the executable.
					var executingAssembly = Assembly.GetEntryAssembly();
					var assemblyLocation = executingAssembly.Location;
					var path = Path.GetDirectoryName(assemblyLocation);
					var fileName = Path.Combine(path, url);
					WebAddress = new Uri(fileName, UriKind.Absolute);
					StudentName = _srvClient.ClientInfo.Name.ToUpper();
					StudentCategory = _srvClient.ClientInfo.CategoryName;
					// When no birthday is known, today's date is shown.
					if (_srvClient.ClientInfo.Birthday != null)
						StudentBirthday = _srvClient.ClientInfo.Birthday.Value;
					else
						StudentBirthday = DateTime.Now;

					// The field is replaced before the continuation is attached, so the command
					// checks always see this download.
					_ticketLoad = BeginDownloadTickets();

					Action showEmptyStatus = () =>
					{
						Status = String.Empty;
					};
				
					// This continuation runs whether the download succeeded or failed.
					_ticketLoad.ContinueWith(t =>
					{
						try
						{
							// Question image ids from the loaded ticket are pre-cached. Any error
							// here is swallowed, so the status handling below still runs.
							ImageGuidToImageSourceConverter.Caching(_srvClient.Ticket.Return(x => x.Questions.Select(s => s.ImageId), null), true);
						}
						catch
						{
							// No action
						}

						// On success the loading text is cleared. On failure the client reports
						// the no-connection message and the exception is logged, and the status
						// keeps its loading text.
						if (t.Exception == null)
						{
							showEmptyStatus();
							return;
						}
						
					    _srvClient.OnExecuteDefault(Language.Instance.Get("SrvClient.NoConnectServer", "Нет подключения к серверу."));
						s_logger.Error(t.Exception, "GetTicketException");
				  });
				}
				
				/// <summary>
				/// The handler is copied to a local first, so an unsubscribe on another thread
				/// between the null check and the call cannot cause a null invocation.
				/// </summary>
				protected virtual void OnOnPrevPageEvent()
				{
				  EventHandler handler = OnPrevPageEvent;
				  if (handler != null) handler(this, EventArgs.Empty);
				}
    }
}
