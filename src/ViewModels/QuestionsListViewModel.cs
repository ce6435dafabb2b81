/*
 * Runs the exam question-list screen. It turns the server client's ticket into QuestionViewModel
 * items, tracks answer counts, runs a countdown, and offers commands to open a question, show
 * results or ask for a new test. When a ticket loads, OnTicketLoaded sets Ticket on the
 * dispatcher, and OnTicketChanged closes the old question view models and refills the same
 * collection. OnExecuteTicket then copies student and test data and starts a 300 ms timer that
 * counts TimeOut down and resyncs it with server time. LessonUtility.ChangedStatus feeds
 * OnChangedStatus, which stops the countdown outside the processing states and appends bonus
 * questions with a fresh time budget. It then stores LessonStatus, whose change callback refreshes
 * the result flags and arms a 10-second auto-continue timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using Catel.Collections;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Catel.Services;
using Forward.NetExam.Common;
using Forward.Toolkit.Extensions;
using NetExamClient.Service;
using NLog;
using NetExamClient.ModelsCommon;
using NetExamClient.Views;
using SharedNetExam;
using SharedNetExam.WCF;
using Language = Forward.NetExam.Common.Language;

namespace NetExamClient.ViewModels
{
    public class QuestionsListViewModel : ViewModelBase
    {
        #region Fields

        private static readonly ILogger s_logger = LogManager.GetCurrentClassLogger();

        public enum ResultType
        {
            Fail = 0,
            Success = 1,
            TryAgain = 2,
        }

        private readonly ISrvClient _srvClient;
        private LessonUtility _lessonUtils;

        private readonly IDispatcherService _dispatcherService;

        private ChangeNotificationWrapper _changeNotificationWrapper;
        private Command _showQuestionCommand;
        private Command _showResultOrContinueExamCommand;
        private Command _askNewTestCommand;

        /// <summary>
        /// Replaced in OnExecuteTicket by a new timer with a 300 ms interval; starting with an
        /// instance means Abort finds a non-null timer even before a ticket starts.
        /// </summary>
        private Timer _timer = new Timer(1000);

        /// <summary>
        /// Measures the real time between ticks so the countdown subtracts the actual elapsed time,
        /// not the nominal timer interval.
        /// </summary>
        private Stopwatch _watch = new Stopwatch();

        /// <summary>
        /// Enabled only while LessonStatus is TryAgain (set in the LessonStatus change callback).
        /// Because a System.Timers.Timer repeats by default, it fires every 10 seconds for as long
        /// as that status holds.
        /// </summary>
        private Timer _tryAgainAlertTimer = new Timer(10000);
        #endregion // Fields

        /// <summary>
        /// All services come from the Catel service locator; the event subscriptions made here are
        /// what drive every later state change in this view model.
        /// </summary>
        public QuestionsListViewModel()
        {
            _srvClient = ServiceLocator.Default.ResolveType<ISrvClient>();
            _lessonUtils = ServiceLocator.Default.ResolveType<LessonUtility>();
            _dispatcherService = ServiceLocator.Default.ResolveType<IDispatcherService>();

            _srvClient.ExecuteTicket += OnExecuteTicket;
            _srvClient.ExecuteQuestion += OnExecuteQuestion;
            _srvClient.TicketLoaded += OnTicketLoaded;
            _srvClient.ExecuteInterrupt += OnExecuteInterrupt;

            LessonUtility.ChangedStatus += OnChangedStatus;

            // The wrapper raises CollectionItemPropertyChanged for items of this collection
            // instance. OnTicketChanged and OnChangedStatus change the contents in place rather
            // than assigning Questions, so this wrapper and the CollectionChanged handler stay
            // attached to the live list.
            _changeNotificationWrapper = new ChangeNotificationWrapper(Questions);
            _changeNotificationWrapper.CollectionItemPropertyChanged += OnQuestionPropertyChanged;

            Questions.CollectionChanged += QuestionsOnCollectionChanged;

            _tryAgainAlertTimer.Elapsed += TryAgainAlertTimerOnElapsed;
        }

         /// <summary>
         /// Raised on a thread-pool thread, not the dispatcher. The CanExecute check limits the
         /// automatic continue to states where IsShowCaptionResult is true.
         /// </summary>
         private void TryAgainAlertTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
         {
             if (ShowResultOrContinueExamCommand.CanExecute())
             {
                 ShowResultOrContinueExamCommand.Execute();
             }
         }

        /// <summary>
        /// During ProcessingTicketBonus, only bonus questions count as to be answered; in every
        /// other status, only regular ones do. For example, 20 regular questions plus 5 appended
        /// bonus questions give 5 in the bonus status and 20 otherwise.
        /// </summary>
        private void QuestionsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            if (LessonUtility.Status == LessonStatus.ProcessingTicketBonus)
            {
                QuestionsCountToAnswer = Questions.Count(q => QuestionViewModel.IsBonus(q.QuestionContract.ID));
            }
            else
            {
                QuestionsCountToAnswer = Questions.Count(q => !QuestionViewModel.IsBonus(q.QuestionContract.ID));
            }
        }

         /// <summary>
         /// Recounts only when an item's IsAnswered changes. NotAnsweredCount is the number of
         /// items whose CanAnswered is currently true.
         /// </summary>
         private void OnQuestionPropertyChanged(object sender, PropertyChangedEventArgs args)
         {
             if (args.PropertyName == QuestionViewModel.IsAnsweredProperty.Name)
             {
                 NotAnsweredCount = Questions.Count(q => q.CanAnswered);
             }
         }

        public override string Title { get { return "QuestionsList view model."; } }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public TicketContract Ticket
        {
            get { return GetValue<TicketContract>(TicketProperty); }
            set { SetValue(TicketProperty, value); }
        }

        /// <summary>
        /// Register the Ticket property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TicketProperty = RegisterProperty("Ticket", typeof(TicketContract), null,
            (sender, e) => ((QuestionsListViewModel)sender).OnTicketChanged(), true, true, true);

        private void OnTicketChanged()
        {
            s_logger.Debug("Ticket changed to {0}", Ticket==null?"NULL":Ticket.ID.ToString());

            // Cleared before the old items are closed, so the current-question binding does not
            // keep pointing at a view model that is being shut down.
            CurrentQuestion = null;
            if (Questions != null)
            {
                int itemsCnt = 0;
                s_logger.Debug("Clearing questions");
                foreach (var q in Questions)
                {
                    // Wait() blocks the calling thread until each question view model has finished
                    // closing.
                    q.CloseViewModelAsync(null).Wait();
                    itemsCnt++;
                }
                Questions.Clear();
                s_logger.Debug("Questions are cleared ({0} items)",itemsCnt);
            }
            // A null ticket leaves Questions empty and CurrentQuestion null.
            if (Ticket == null) return;

            var typeFactory = this.GetTypeFactory();

            List<QuestionViewModel> questionList = new List<QuestionViewModel>();

            // The counter starts at 0 and CreateQuestionViewModel pre-increments it, so OrderNum
            // runs 1, 2, 3 and so on in ticket order.
            int i = 0;
            foreach (var q in Ticket.Questions)
            {
                var questionVm = CreateQuestionViewModel(typeFactory, q, ref i);
                questionList.Add(questionVm);
            }

            foreach (var questionVm in Questions.ToList())
            {
                questionVm.CloseViewModelAsync(null).Wait();
            }

            // ReplaceRange swaps the contents of the existing collection instance, keeping the
            // wrapper and the CollectionChanged handler attached.
            Questions.ReplaceRange(questionList);

            // First() throws InvalidOperationException if the ticket has no questions.
            CurrentQuestion = Questions.First();

            RaisePropertyChanged(() => Questions);
        }

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public FastObservableCollection<QuestionViewModel> Questions
        {
            get { return GetValue<FastObservableCollection<QuestionViewModel>>(QuestionsProperty); }
            set { SetValue(QuestionsProperty, value); }
        }

        /// <summary>
        /// Register the Questions property so it is known in the class.
        /// </summary>
        public static readonly PropertyData QuestionsProperty = RegisterProperty("Questions", typeof(FastObservableCollection<QuestionViewModel>), new FastObservableCollection<QuestionViewModel>());

        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        public QuestionViewModel CurrentQuestion
        {
            get { return GetValue<QuestionViewModel>(CurrentQuestionProperty); }
            set { SetValue(CurrentQuestionProperty, value); }
        }

        /// <summary>
        /// Register the CurrentQuestion property so it is known in the class.
        /// </summary>
        public static readonly PropertyData CurrentQuestionProperty = RegisterProperty("CurrentQuestion", typeof(QuestionViewModel));

        public int TerminalNumber
        {
            get { return GetValue<int>(TerminalNumberProperty); }
            set { SetValue(TerminalNumberProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TerminalNumberProperty = RegisterProperty("TerminalNumber", typeof(int));

        public TimeSpan TimeOut
        {
            get { return GetValue<TimeSpan>(TimeOutProperty); }
            set { SetValue(TimeOutProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData TimeOutProperty = RegisterProperty("TimeOut", typeof(TimeSpan));

        public string StudentName
        {
            get { return GetValue<string>(StudentNameProperty); }
            set { SetValue(StudentNameProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData StudentNameProperty = RegisterProperty("StudentName", typeof(string));

        public DateTime StudentBirthday
        {
            get { return GetValue<DateTime>(StudentBirthdayProperty); }
            set { SetValue(StudentBirthdayProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData StudentBirthdayProperty = RegisterProperty("StudentBirthday", typeof(DateTime));

        public string StudentCategory
        {
            get { return GetValue<string>(StudentCategoryProperty); }
            set { SetValue(StudentCategoryProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData StudentCategoryProperty = RegisterProperty("StudentCategory", typeof(string));

        public bool InstructorMode
        {
            get { return GetValue<bool>(InstructorModeProperty); }
            set { SetValue(InstructorModeProperty, value); }
        }

        public static readonly PropertyData InstructorModeProperty = RegisterProperty("InstructorMode", typeof(bool));

        public string TestName
        {
            get { return GetValue<string>(TestNameProperty); }
            set { SetValue(TestNameProperty, value); }
        }

        public static readonly PropertyData TestNameProperty = RegisterProperty("TestName", typeof(string));

        public e_test_procedures TestProcedure
        {
            get { return GetValue<e_test_procedures>(TestProcedureProperty); }
            set { SetValue(TestProcedureProperty, value); }
        }

        /// <summary>
        /// Four procedure values (the ones listed) switch the methodic mode on, and every other
        /// value switches it off. The result is copied to each existing question;
        /// CreateQuestionViewModel passes the same flag to questions created later.
        /// </summary>
        public static readonly PropertyData TestProcedureProperty = RegisterProperty("TestProcedure", typeof(e_test_procedures), e_test_procedures.Undefined, (sender, args) => 
        {
 
            var model = (QuestionsListViewModel) sender;
            if (model.TestProcedure == e_test_procedures.Without_evaluation 
                || model.TestProcedure == e_test_procedures.Undefined
                || model.TestProcedure == e_test_procedures.Разрешить_отказ_до_показа_обратной_связи
                || model.TestProcedure == e_test_procedures.Expert_profile)
            {
                model.IsMetodicTestProcedure = true;
            }
            else
            {
                model.IsMetodicTestProcedure = false;
            }
            foreach (var q in model.Questions)
            {
                q.IsMetodicTestProcedure = model.IsMetodicTestProcedure;
            }

        });

        public bool IsMetodicTestProcedure
        {
            get { return GetValue<bool>(IsMetodicTestProcedureProperty); }
            set { SetValue(IsMetodicTestProcedureProperty, value); }
        }

        /// <summary>
        /// Defaults to true, matching the Undefined default of TestProcedure.
        /// </summary>
        public static readonly PropertyData IsMetodicTestProcedureProperty = RegisterProperty("IsMetodicTestProcedure", typeof(bool), true);

        public LessonStatus LessonStatus
        {
            get { return GetValue<LessonStatus>(LessonStatusProperty); }
            set { SetValue(LessonStatusProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData LessonStatusProperty = RegisterProperty("LessonStatus", typeof(LessonStatus), LessonStatus.None, (sender, args) =>
        {
            var model = (QuestionsListViewModel) sender;
            model.RaisePropertyChanged(IsShowResultsProperty.Name);
            model.RaisePropertyChanged(IsShowCaptionResultProperty.Name);

            model._tryAgainAlertTimer.Enabled = model.LessonStatus == LessonStatus.TryAgain;

            // On entering a result or caption state, the open question is left and the view
            // returns to the list, if the question's command allows it.
            if (model.IsShowResults || model.IsShowCaptionResult)
            {
                if (model.CurrentQuestion != null && model.CurrentQuestion.GoToQuestionListCommand.CanExecute())
                {
                    model.CurrentQuestion.GoToQuestionListCommand.Execute();
                }
            }

        });

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsShowResultsProperty = RegisterProperty("IsShowResults", typeof(bool), false);

        /// <summary>
        /// Unlike IsShowCaptionResult, this includes ViewErrors instead of TryAgain. Fail and
        /// Success set both flags.
        /// </summary>
        public bool IsShowResults
        {
            get { return LessonStatus == LessonStatus.Fail || LessonStatus == LessonStatus.Success || LessonStatus == LessonStatus.ViewErrors; }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsShowCaptionResultProperty = RegisterProperty("IsShowCaptionResult", typeof(bool));

        /// <summary>
        /// TryAgain sets only this flag, which enables ShowResultOrContinueExamCommand and, through
        /// CanShowQuestion, blocks opening questions.
        /// </summary>
        public bool IsShowCaptionResult
        {
            get { return LessonStatus == LessonStatus.Fail || LessonStatus == LessonStatus.Success || LessonStatus == LessonStatus.TryAgain; }

        }

        public bool IsShowErrors
        {
            get { return GetValue<bool>(IsShowErrorsProperty); }
            set { SetValue(IsShowErrorsProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData IsShowErrorsProperty = RegisterProperty("IsShowErrors", typeof(bool), false,
            (sender, args) => {
                var model = sender as QuestionsListViewModel;
                if(model != null)
                {
                    foreach (var questionViewModel in model.Questions)
                    {
                        questionViewModel.IsShowErrors = model.IsShowErrors;
                    }
                }});

        public int NotAnsweredCount
        {
            get { return GetValue<int>(NotAnsweredCountProperty); }
            set { SetValue(NotAnsweredCountProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData NotAnsweredCountProperty = RegisterProperty("NotAnsweredCount", typeof(int));

        public int QuestionsCountToAnswer
        {
            get { return GetValue<int>(QuestionsCountToAnswerProperty); }
            set { SetValue(QuestionsCountToAnswerProperty, value); }
        }

        /// <summary>
        /// Register the property so it is known in the class.
        /// </summary>
        public static readonly PropertyData QuestionsCountToAnswerProperty = RegisterProperty("QuestionsCountToAnswer", typeof(int));


        #region Commands
        /// <summary>
        /// Gets the ShowQuestionCommand command.
        /// </summary>
        public Command ShowQuestionCommand
        {
            get { return _showQuestionCommand ?? (_showQuestionCommand = new Command(ShowQuestionExecute, CanShowQuestion)); }
        }

        /// <summary>
        /// Method to invoke when the ShowQuestionCommand command is executed.
        /// </summary>
        private void ShowQuestionExecute()
        {
            // The current question is matched by contract ID, and its zero-based position is
            // handed to GoToQuestion.
            int num = Questions.IndexOf(Questions.First(q => q.QuestionContract.ID == CurrentQuestion.QuestionContract.ID));
            CurrentQuestion.GoToQuestion(num);
        }

        private bool CanShowQuestion()
        {
            // Returns false when there is no current question or a caption state is shown. In
            // result states, any question may be opened; otherwise only one whose CanAnswered is
            // true. Since Fail and Success also set the caption flag, free review works only in
            // ViewErrors.
            return (CurrentQuestion != null) && !IsShowCaptionResult && ((!IsShowResults && CurrentQuestion.CanAnswered) || IsShowResults);
        }

        /// <summary>
        /// Gets the question after the current one.
        /// </summary>
        public QuestionViewModel NextQuestion
        {
            get
            {
                // Clamps at the end: with 10 questions and the current one at index 9, num is 10,
                // so the current question itself is returned. First throws if no item equals
                // CurrentQuestion.
                int index = Questions.IndexOf(Questions.First(q => q == CurrentQuestion));
                int num = index + 1;
                if (num < Questions.Count)
                {
                    return Questions[num];
                }
                return CurrentQuestion;
            }
        }

        /// <summary>
        /// Gets the question before the current one.
        /// </summary>
        public QuestionViewModel PrevQuestion
        {
            get
            {
                // Clamps at the start: at index 0, num is -1, so the current question is returned.
                int index = Questions.IndexOf(Questions.First(q => q == CurrentQuestion));
                int num = index - 1;
                if (num >= 0)
                {
                    return Questions[num];
                }

                return CurrentQuestion;
            }
        }

        public Command ShowResultOrContinueExamCommand
        {
            get { return _showResultOrContinueExamCommand ?? (_showResultOrContinueExamCommand = new Command(ShowResultOrContinueExam,CanShowResultOrContinueExam)); }
        }

        /// <summary>
        /// Method to invoke when the ShowResultOrContinueExamCommand command is executed.
        /// </summary>
        private void ShowResultOrContinueExam()
        {
            SrvClient.WaitTasks();

            // CanExecute allows this only in Fail, Success or TryAgain. TryAgain moves on to the
            // bonus ticket, while Fail and Success move to viewing errors.
            if (LessonStatus == LessonStatus.TryAgain )
            {
                s_logger.Info("ShowResultOrContinueExam: SetBonusTicket");
                _lessonUtils.SetBonusTicket();
            }
            else
                {
                s_logger.Info("ShowResultOrContinueExam: ViewErrors");
                _lessonUtils.ViewErrors();
            }
        }

        private bool CanShowResultOrContinueExam()
        {
            return IsShowCaptionResult;
        }

        public Command AskNewTestCommand
        {
            get { return _askNewTestCommand ?? (_askNewTestCommand = new Command(AskNewTest, CanAskNewTest)); }
        }

        /// <summary>
        /// Method to invoke when the AskNewTestCommand command is executed.
        /// </summary>
        private void AskNewTest()
        {
            // In explicit ticket mode, only a request is sent. Otherwise Ticket is cleared
            // (closing all questions), the client re-registers and a waiting caption is shown.
            if (_srvClient.ExplicitTicketMode)
            {
                SrvClient.RequestNewTicket();
            }
            else
            {
                string waitCaption = Language.Instance.Get("ResultPage.WaitNewBilet", "Ожидание нового билета");
                // Return falls back to Undefined when ClientInfo is null, so the generic "new
                // ticket" caption is used then.
                if(SrvClient.ClientInfo.Return(x=>x.TestProcedure, e_test_procedures.Undefined) == e_test_procedures.Testing 
                    || SrvClient.ClientInfo.Return(x => x.TestProcedure, e_test_procedures.Undefined) == e_test_procedures.Survey)
                {
                    waitCaption = Language.Instance.Get("ResultPage.WaitNewTest", "Ожидание нового теста");
                }
                Ticket = null;
                _srvClient.Reregister();
                _srvClient.OnExecuteDefault(waitCaption);

            }
        }

        private bool CanAskNewTest()
        {
            // True only in Fail or ViewErrors, when the client info permits new tickets and no
            // request is already pending. A null ClientInfo yields false.
            if(IsShowResults && LessonStatus != LessonStatus.Success)
            {
                if (_srvClient.ClientInfo.Return(x => x.IsCanNewTicket, false))
                {
                    return !_srvClient.NewTicketRequested;
                }
            }
            return false;
        }
        #endregion // Commands

        /// <summary>
        /// num is pre-incremented, so passing the current count gives the next number. With 20
        /// questions already listed, the first bonus question gets OrderNum 21.
        /// </summary>
        private QuestionViewModel CreateQuestionViewModel(ITypeFactory typeFactory, QuestionContract question, ref int num)
        {
            var questionVm = typeFactory.CreateInstanceWithParametersAndAutoCompletion<QuestionViewModel>(question, IsShowErrors, IsMetodicTestProcedure);
            questionVm.OrderNum = ++num;

            return questionVm;
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timer =(Timer) sender;
            // The body runs synchronously on the WPF dispatcher, so ticks are serialized with UI
            // updates and property changes.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _watch.Stop();

                // Outside the two processing states, the tick stops its own timer and does nothing
                // else.
                if (LessonStatus != LessonStatus.ProcessingTicket && LessonStatus != LessonStatus.ProcessingTicketBonus)
                {
                    timer.Stop();
                    return;
                }

                // Subtracts the real time since the last tick; for example, TimeOut 10:00 minus a
                // 0.31 s gap gives 9:59.69.
                TimeOut = TimeOut.Subtract(_watch.Elapsed);
                _watch.Restart();

                TimeSpan srvTime = _srvClient.GetTimeOut();

                // A drift of more than 3 seconds adopts the server value. For example, local 9:50
                // against server 9:55 differs by 5 s, so TimeOut becomes 9:55; a 2 s gap is kept.
                if(Math.Abs((TimeOut - srvTime).TotalSeconds) > 3)
                {
                    s_logger.Info("set srvTime == {0}", srvTime);
                    TimeOut = srvTime; 
                }

                if (_srvClient.IsOpen)
                {                 
                  // Local time running out ends the lesson only if the server also reports no time
                  // left. Otherwise the countdown continues from the server's remaining time.
                  if (TimeOut <= TimeSpan.Zero)
                  {
                      if (srvTime <= TimeSpan.Zero)
                      {
                          // The timer is stopped before validation, so no further tick can trigger
                          // a second validation.
                          Abort();
                          _lessonUtils.ValidateLesson();
                      }
                      else
                      {
                          s_logger.Info("_srvClient.IsOpen == false, set srvTime == {0}", srvTime);
                          TimeOut = srvTime;
                          //сервер назначил нам больше времени, если отрицательное время сдаем билет
                      }
                  }
                } 
                else if(timer.Enabled)
                    {
                        // Shows the no-connection caption, clears the ticket on the dispatcher and
                        // stops the countdown.
                        _srvClient.OnExecuteDefault(Language.Instance.Get("SrvClient.NoConnectServer", "Нет подключения к серверу."));
                        OnExecuteInterrupt();
                        Abort();
                    }
                
            }));
        }

        /// <summary>
        /// Stops the countdown timer and the stopwatch; TimeOut keeps its last value. Called on
        /// timeout, on disconnect and when the status leaves the processing states.
        /// </summary>
        public void Abort()
        {
            s_logger.Info("Timer Abort");

            if (_timer != null)
            {
                _timer.Stop();
                _watch.Stop();
            }
        }

        /// <summary>
        /// Copies the client's student and test data into bindable properties. Setting
        /// TestProcedure and IsShowErrors also runs their callbacks, which update every question
        /// already created.
        /// </summary>
        private void OnExecuteTicket()
        {
            TerminalNumber = _srvClient.WorkPlaceNum;
            TimeOut = _srvClient.ClientInfo.TimeOut;
            if (_srvClient.ClientInfo.Birthday.HasValue)
            {
                StudentBirthday = _srvClient.ClientInfo.Birthday.Value;     
            }
            else
            {
                // With no birthday on record, the current time is shown instead.
                StudentBirthday = DateTime.Now;
            }

            StudentCategory = _srvClient.ClientInfo.CategoryName;
            StudentName = _srvClient.ClientInfo.Name.ToUpper();
            InstructorMode = false;
            TestName = _srvClient.ClientInfo.TestName;
            // Instructor mode means the session is not an exam.
            InstructorMode = _srvClient.ClientInfo.IsExam == false;
            TestProcedure = _srvClient.ClientInfo.TestProcedure;
            IsShowErrors = _srvClient.ClientInfo.ShowErrors;

            _watch.Start();
            // A new timer is created for each ticket, with a 300 ms interval, and bound to
            // timer_Elapsed.
            _timer = new Timer();
            _timer.Elapsed += timer_Elapsed;
            _timer.Interval = 300;
            _timer.Enabled = true;
            // Expects Questions to be filled already by OnTicketChanged for a non-empty ticket;
            // First() throws otherwise.
            CurrentQuestion = Questions.First();

            s_logger.Info("OnExecuteTicket TimeOut == {0}", TimeOut);

            s_logger.Info("Timer Start");
        }

        private void OnExecuteQuestion(Guid guid, bool value)
        {
        }

        private void OnTicketLoaded()
        {
            // Sets Ticket through the dispatcher, so OnTicketChanged and the collection updates
            // run on the UI thread. Any exception is logged and then rethrown.
            _dispatcherService.Invoke(() =>
            {
                try
                {
                    Ticket = _srvClient.Ticket;
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex);
                    throw;
                }

            }, true);
        }
        
        /// <summary>
        /// Clearing Ticket on the dispatcher closes and removes all questions through
        /// OnTicketChanged.
        /// </summary>
        private void OnExecuteInterrupt()
        {
            _dispatcherService.Invoke(() =>
            {
                s_logger.Debug("Executing interrupt");

                Ticket = null;
            });
        }

        /// <summary>
        /// Same effect as OnExecuteInterrupt, with its own log message.
        /// </summary>
        private void OnConnectionLost()
        {
            _dispatcherService.Invoke(() =>
            {
                s_logger.Debug("Connection lost");

                Ticket = null;
            });
        }

        private void OnChangedStatus(LessonStatus status)
        {
            s_logger.Debug("OnChangedStatus {0}", status);
            // Any status other than the two processing ones stops the countdown.
            switch (status)
            {
                case LessonStatus.ProcessingTicket:
                case LessonStatus.ProcessingTicketBonus:
                    break;
                default:
                    Abort();
                    break;
            }
            if (status == LessonStatus.ProcessingTicketBonus)
            {
                try
                {
                    // Keeps only questions from the bonus ticket whose block is listed in
                    // LessonUtility.BonusBlocks. If TicketBonus is null, Return yields null, and
                    // the Count call below throws into the catch, which logs the error.
                    var bonusQuestions = _srvClient.TicketBonus.Return(x => x.Questions.Where(q => LessonUtility.BonusBlocks.Contains(q.BlockNum)).ToList(), null);

                    s_logger.Debug("LessonUtility.BonusBlocks {0}", LessonUtility.BonusBlocks.Count);
                    s_logger.Debug("bonusQuestions {0}", bonusQuestions.Count);

                    var typeFactory = this.GetTypeFactory();

                    FastObservableCollection<QuestionViewModel> nQuestions = new FastObservableCollection<QuestionViewModel>();

                    // Numbering continues after the existing questions, so bonus OrderNum values
                    // follow the regular ones.
                    int i = Questions.Count;
                    foreach (var q in bonusQuestions)
                    {
                        var questionVm = CreateQuestionViewModel(typeFactory, q, ref i);

                        nQuestions.Add(questionVm);
                    }

                    s_logger.Debug("questions.Count {0}", nQuestions.Count);


                    // Appended to the same collection, which raises CollectionChanged and
                    // recomputes QuestionsCountToAnswer.
                    Questions.AddRange(nQuestions);
                    RaisePropertyChanged(QuestionsProperty.Name);

                    // Five minutes per bonus block; for example, 2 blocks give 10 minutes.
                    TimeOut = TimeSpan.FromMinutes((LessonUtility.BonusBlocks.Count())*5);

                    _timer.Start();

                    s_logger.Info("Timer Start");
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex);
                }

            }
            // Set last, so the LessonStatus change callback sees the bonus questions, the new
            // TimeOut and the restarted timer.
            LessonStatus = status;
        }

    }
}
