/*
 * Hosts the exam client's full-screen window, which swaps pages in mainFrame as the exam moves
 * through the waiting screen, personal-data confirmation, instructions, the ticket, optional bonus
 * questions and the results. Each Execute method sets the hint in tbInfo, the visibility of the
 * new-ticket button and the frame content, and several of them report a ClientTestingStatus
 * through SetStatus, which sends only changes. The static Current gives access to the window and
 * is set in the constructor. Several entry points marshal themselves onto the UI thread. SaveState
 * and RestoreState keep one snapshot of page and hint that can be put back later.
 */
using Forward.NetExam.Common;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Service;
using NetExamClient.Settings;
using NLog.Conditions;
using SharedNetExam;
using SharedNetExam.WCF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace NetExamClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copied from ClientInfo.TestProcedure each time UpdateInfo runs, and stays at its default
        /// until then.
        /// </summary>
        public static ETestProcedures TestProcedure;

        #region Свойства
        public static string MainWindowTitle
        {
            get { return Forward.NetExam.Common.Language.Instance.Get("MainWindow.MainWindowTitle", "Экзамен. Трактор и спец. техника. «B», «C», «D», «E», «F»"); }
        }

        /// <summary>
        /// Set to true only when OnClosing goes ahead, just before the service client is closed.
        /// </summary>
        public static bool IsClosing { get; set; }

        static MainWindow _current;
        public static MainWindow Current => _current;

        /// <summary>
        /// Snapshot used by SaveState and RestoreState; only Page and Text are filled.
        /// </summary>
        class CliState
        {
            public object Page { get; set; }
            public ClientTestingStatus State { get; set; }
            public string Text { get; set; }
        }
        /// <summary>
        /// Null until SaveState first runs; each call replaces the previous snapshot.
        /// </summary>
        CliState _state = null;

        /// <summary>
        /// Last status passed to SetStatus; null means none has been sent yet, which TestingStatus
        /// reports as the enum's zero value.
        /// </summary>
        ClientTestingStatus? _testingStatus = null;
        public ClientTestingStatus TestingStatus => _testingStatus ?? 0;
        #endregion

        #region Конструктор/Состояния
        public MainWindow()
        {
            InitializeComponent();

            txTeacherInspector.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.TeacherInspector", "Преподаватель / Экзаменатор: ");
            txStudent.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.Student", "Курсант: ");
            txCategoryTS.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.CategoryOrSubcategory", "Категория: ");
            txLeftQuestion.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.LeftQuestion", "Осталось вопросов: ");
            Btn_GetNewQuestion.Content = Forward.NetExam.Common.Language.Instance.Get("MainWindow.GetNewQuestion", "Новый билет");

            Title = MainWindowTitle;
            // Must be set before the ExecuteDefault call below, which goes through Current;
            // otherwise that call would throw and land in the catch.
            _current = this;

            try
            {
                // A workplace number of 0 or less stops the application before any page is shown
                // or any status is sent.
                if (ServiceSettings.Current.WorkPlaceNum < 1)
                {
                    MsgWindow.Show(Forward.NetExam.Common.Language.Instance.Get("MainWindow.NumberWorkPlace", "Номер рабочего места введен неверно. Введите значение от 1 до максимально допустимого для вашей лицензии."), "", MsgWindowType.Ok);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                // Shows the waiting page and reports NotReady; any exception here, including one
                // from that status call, is reported as bad connection settings.
                Current.ExecuteDefault();
            }
            catch
            {
                MsgWindow.Show(Forward.NetExam.Common.Language.Instance.Get("MainWindow.WrongConnectSettings", "Параметры подключения введены неверно."), "", MsgWindowType.Ok);
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // Borderless maximized mode is applied only when the checks above pass.
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            // The logger is added as a trace listener only when it is not already in the
            // collection, so it is never registered twice.
            System.Diagnostics.Trace.Listeners.If(x => x.Contains(ServiceSettings.LoggerInstance) == false).Do(x => x.Add(ServiceSettings.LoggerInstance));
        }

        public void Shutdown()
        {
            // Close is marshalled to the UI thread, so this can be called from any thread.
            this.InvokeInUIThread(Close);
        }
        #endregion

        #region Методы
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The base call runs the Closing handlers first; they may cancel, and only an
            // uncancelled close shuts the client down.
            base.OnClosing(e);

            if (!e.Cancel)
            {
                // Errors while closing the client are swallowed so the window still closes.
                try
                {
                    IsClosing = true;
                    SrvClient.Close();
                }
                catch{}
            }
        }

        /// <summary>
        /// Returns to the waiting page. An empty msg becomes the wait-for-personal-data text,
        /// showCloseButton toggles the page's quit button, and sendStatus controls whether NotReady
        /// is reported. The new-ticket click passes false, false to show a wait message with
        /// neither the quit button nor a status change.
        /// </summary>
        public void ExecuteDefault(string msg = "", bool showCloseButton = true, bool sendStatus = true)
        {
            ServiceSettings.LoggerWrite("Окно - картинка по умолчанию (ExecuteDefault): " + msg);

            this.InvokeInUIThread(delegate
            {
                if (string.IsNullOrEmpty(msg))
                {
                    msg = Forward.NetExam.Common.Language.Instance.Get("MainWindow.WaitLoadPersonalInfo", "Дождитесь появления на экране Ваших персональных данных.");
                }

                tbInfo.Text = msg;

                // Running lesson and bonus-info pages are stopped before the header is cleared and
                // the frame is replaced.
                if (LessonPage.Current != null)
                {
                    LessonPage.Current.Abort();
                }
                TicketBonusInfo.Current?.Abort();

                Btn_GetNewQuestion.Visibility = Visibility.Collapsed;
                ClearInfo();

                if (LessonPage.Current != null)
                {
                    LessonPage.Current.Abort();
                }

                // If the server rejects NotReady, the method stops here: tbInfo already shows msg,
                // but the previous page stays in the frame.
                if (sendStatus && !SetStatus(ClientTestingStatus.NotReady)) return;
             
                mainFrame.Content = new DefaultPage 
                    { 
                        BtnQuit = { Visibility = showCloseButton ? Visibility.Visible : Visibility.Collapsed }, 
                        MessageText = msg 
                    };
            });
        }

        /// <summary>
        /// Shows the personal-data confirmation page bound to clientInfo. Dispatcher.Invoke
        /// re-enters the method on the UI thread and blocks the caller until it finishes.
        /// </summary>
        public void ExecuteItIsYou(ClientInfo clientInfo)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(delegate
                {
                    ExecuteItIsYou(clientInfo);
                });
                return;
            }

            ServiceSettings.LoggerWrite("Окно - запрос на подтверждение (ExecuteItIsYou)");

            tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.AcceptPersonalInfo", "Подтвердите правильность Ваших персональных данных, нажав кнопку «Подтвердить данные». Если данные не верны, нажмите кнопку «Отмена».");

            Btn_GetNewQuestion.Visibility = Visibility.Collapsed;

            TicketBonusInfo.Current?.Abort();
            ItIsYou itIsYou = new ItIsYou { DataContext = clientInfo };

            // Unlike ExecuteInfo, this page is shown whatever SetStatus returns.
            SetStatus(ClientTestingStatus.WaitConfirmPersonalInfo);

            mainFrame.Content = itIsYou;
        }

        /// <summary>
        /// Fills the header from SrvClient.ClientInfo, then shows the instruction page only if
        /// WaitStartExam is accepted or was already the current status.
        /// </summary>
        public void ExecuteInfo()
        {
            ServiceSettings.LoggerWrite("Окно - обучающая картинка (ExecuteInfo)");

            this.InvokeInUIThread(() =>
            {
                tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.ReadHelp", "Прочитайте инструкцию. Когда будете готовы, нажмите кнопку «Начать тестирование».");

                Btn_GetNewQuestion.Visibility = Visibility.Collapsed;

                UpdateInfo();

                if (SetStatus(ClientTestingStatus.WaitStartExam))
                {
                    mainFrame.Content = new InfoPage();
                }
            });
        }

        /// <summary>
        /// Shows the main ticket questions; when SrvClient.Ticket is null nothing happens, and the
        /// current page and hint stay in place.
        /// </summary>
        public void ExecuteStartLesson()
        {
            if (SrvClient.Ticket != null)
            {
                Btn_GetNewQuestion.Visibility = Visibility.Collapsed;

                tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.SelectQuestionByPicture", "Для выбора вопроса нажмите на его изображение или используйте стрелки на клавиатуре для перемещения по списку вопросов и клавишу <Enter> для выбора.");

                ServiceSettings.LoggerWrite("Окно - основные вопросы (ExecuteStartLesson)");

                var lesson = new LessonPage();
                lesson.LoadQuestions(LoadQuestionType.Ticket);
                lesson.Visibility = Visibility.Hidden;

                // The cast requires the current frame content to be a UIElement; that content is
                // moved into a grid together with the hidden lesson page.
                var current = (UIElement)mainFrame.Content;
                    
                mainFrame.Content = null;

                var parent = new Grid();

                parent.Children.Add(current);
                parent.Children.Add(lesson);

                mainFrame.Content = parent;

                lesson.QuestionsView.Loaded += (a,d) => 
                {
                };

                // The lesson leaves the grid before it becomes the frame content, so it never has
                // two parents at once.
                parent.Children.Remove(lesson);
                lesson.Visibility = Visibility.Visible;
                
                mainFrame.Content = lesson;
            }
        }

        /// <summary>
        /// Shows the bonus questions; unlike ExecuteStartLesson it neither checks SrvClient.Ticket
        /// nor changes the status.
        /// </summary>
        public void ExecuteStartBonusLesson()
        {
            Btn_GetNewQuestion.Visibility = Visibility.Collapsed;
            tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.SelectQuestionByPicture", "Для выбора вопроса нажмите на его изображение или используйте стрелки на клавиатуре для перемещения по списку вопросов и клавишу <Enter> для выбора.");
            ServiceSettings.LoggerWrite("Окно - дополнительные вопросы (ExecuteStartBonusLesson)");

            var lesson = new LessonPage();
            lesson.LoadQuestions(LoadQuestionType.TicketBonus);
            mainFrame.Content = lesson;
        }

        /// <summary>
        /// Shows the answered questions for review when a ticket exists. The new-ticket button
        /// appears only if ClientInfo.IsCanNewTicket is set and no new ticket has been requested
        /// yet.
        /// </summary>
        public void ExecuteViewErrors(bool waitingForNewTicket)
        {
            if (SrvClient.Ticket != null)
            {
                if (SrvClient.ClientInfo.IsCanNewTicket && SrvClient.NewTicketRequested == false)
                {
                    Btn_GetNewQuestion.Visibility = Visibility.Visible;
                }
                else
                {
                    Btn_GetNewQuestion.Visibility = Visibility.Collapsed;
                }

                // The waiting text wins first; otherwise a visible button selects the longer hint
                // that names the <*> key, and a hidden one selects the plain selection hint.
                if (waitingForNewTicket)
                {
                    tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.WaitNewBilet", "Ожидание нового билета");
                }
                else if(Btn_GetNewQuestion.Visibility == Visibility.Visible)
                {
                    tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.SelectQuestionByPictureErrorView", "Для выбора вопроса нажмите на его изображение или используйте стрелки на клавиатуре для перемещения по списку вопросов и клавишу <Enter> для выбора.\nДля запроса нового билета/теста нажмите клавишу <*>. Для подтверждения запроса нажмите клавишу <Enter>.");
                }
                else
                {
                    tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.SelectQuestionByPicture", "Для выбора вопроса нажмите на его изображение или используйте стрелки на клавиатуре для перемещения по списку вопросов и клавишу <Enter> для выбора.");
                }

                ServiceSettings.LoggerWrite("Окно - просморт ошибок (ExecuteViewErrors)");
                var lesson = new LessonPage();
                lesson.LoadQuestions(LoadQuestionType.ViewErrors);
                mainFrame.Content = lesson;
            }
        }

        /// <summary>
        /// Waits on SrvClient.WaitTasks, then either offers bonus questions or shows the final
        /// result.
        /// </summary>
        internal void ExecuteResult(ResultPageType resultType)
        {
            SrvClient.WaitTasks();

            Btn_GetNewQuestion.Visibility = Visibility.Collapsed;
            ServiceSettings.LoggerWrite("Окно - показать результат (ExecuteResult) ResultType = " + resultType);

            // Read before InvalidateTryAgain runs and then used for both the result page and the
            // Done/Fail status.
            bool statusDone = LessonUtility.IsCorrect;

            LessonUtility.InvalidateTryAgain();

            // On this path no status is sent.
            if (LessonUtility.TryAgain)
            {
                tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.AdvancedQuestion", "В процессе тестирования Вами были допущены ошибки. В соответствии с методикой тестирования Вам предложено ответить на дополнительные вопросы за дополнительное время. Нажмите кнопку «Ответить на дополнительные вопросы».");

                mainFrame.Content = new TicketBonusInfo();
            }
            else
            {
                ResultPage p = new ResultPage
                    {
                        StatusDone = statusDone,
                        ResultPageType = resultType
                    };

                // Both keys share one fallback text, so the pass and fail wording differ only when
                // the language table provides them.
                string messageIdent = statusDone ? "MainWindow.ExamCompleteCorrect" : "MainWindow.ExamCompleteUnCorrect";
                tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get(messageIdent, "Экзамен завершен. Чтобы прочесть комментарии к вопросам и проверить правильность Ваших ответов, нажмите кнопку «Посмотреть ошибки».");

                SetStatus(statusDone ? ClientTestingStatus.Done : ClientTestingStatus.Fail);

                mainFrame.Content = p;
            }

            // Forces a full garbage collection after the previous page has been replaced.
            GC.Collect();
        }
        #endregion

        #region Вспомогательные
        /// <summary>
        /// Fills the header from SrvClient.ClientInfo and also changes that object: an untimed test
        /// has its TimeOut set to zero.
        /// </summary>
        void UpdateInfo()
        {
            tbWorkPlaceNum.Text = ServiceSettings.Current.WorkPlaceNum.ToString();
            tbInspectorName.Text = SrvClient.ClientInfo.InspectorName;

            TestProcedure = SrvClient.ClientInfo.TestProcedure;

                tbMetodik.Text = SrvClient.ClientInfo.TestTypeName;

                Btn_GetNewQuestion.Content = Forward.NetExam.Common.Language.Instance.Get("SrvClient.NewTicket", "Новый билет"); //КНОПКА В ОКНЕ ТЕСТИРОВАНИЯ - НОВЫЙ БИЛЕТ

            tbStudentName.Text = SrvClient.ClientInfo.Name;
            tbCategoryName.Text = SrvClient.ClientInfo.CategoryName;

            if (SrvClient.ClientInfo.IsLimitedTime == false)
            {
                SrvClient.ClientInfo.TimeOut = TimeSpan.Zero;
            }

            // When Hours is above zero the format is HH:MM:SS, otherwise MM:SS, with each part
            // padded to two digits. For example, 1h 5m 3s shows 01:05:03, 45m 7s shows 45:07, and
            // an untimed test shows 00:00. Hours is only the hour component (0–23), so whole days
            // are not shown.
            if (SrvClient.ClientInfo.TimeOut.Hours > 0)
            {
                tbTimeOut.Text = string.Format("{0}:{1}:{2}",
                    (SrvClient.ClientInfo.TimeOut.Hours < 10) ? "0" + SrvClient.ClientInfo.TimeOut.Hours.ToString() : SrvClient.ClientInfo.TimeOut.Hours.ToString(),
                    (SrvClient.ClientInfo.TimeOut.Minutes < 10) ? "0" + SrvClient.ClientInfo.TimeOut.Minutes.ToString() : SrvClient.ClientInfo.TimeOut.Minutes.ToString(),
                    (SrvClient.ClientInfo.TimeOut.Seconds < 10) ? "0" + SrvClient.ClientInfo.TimeOut.Seconds.ToString() : SrvClient.ClientInfo.TimeOut.Seconds.ToString());
            }
            else
            {
                tbTimeOut.Text = string.Format("{0}:{1}",
                    (SrvClient.ClientInfo.TimeOut.Minutes < 10) ? "0" + SrvClient.ClientInfo.TimeOut.Minutes.ToString() : SrvClient.ClientInfo.TimeOut.Minutes.ToString(),
                    (SrvClient.ClientInfo.TimeOut.Seconds < 10) ? "0" + SrvClient.ClientInfo.TimeOut.Seconds.ToString() : SrvClient.ClientInfo.TimeOut.Seconds.ToString());
            }
        }

        /// <summary>
        /// Empties every header field except the workplace number, which is rewritten from
        /// settings.
        /// </summary>
        void ClearInfo()
        {
            tbWorkPlaceNum.Text = ServiceSettings.Current.WorkPlaceNum.ToString();
            tbInspectorName.Text = string.Empty;
            tbMetodik.Text = string.Empty;
            tbStudentName.Text = string.Empty;
            tbCategoryName.Text = string.Empty;
            tbTimeOut.Text = string.Empty;
            tbQuestionInfo.Text = string.Empty;
        }
        #endregion

        #region Обработчики событий
        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region кнопка взять новый вопрос
        /// <summary>
        /// Clicks are ignored while the button is not visible. In explicit-ticket mode a new ticket
        /// is requested and the review page stays, showing the waiting hint. Otherwise the client
        /// reregisters and returns to the waiting page without sending a status.
        /// </summary>
        private void Btn_GetNewQuestion_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button).Visibility != Visibility.Visible)
                return;
            
            if(SrvClient.ExplicitTicketMode)
            {
                SrvClient.RequestNewTicket();
                MainWindow.Current.ExecuteViewErrors(true);
            }
            else
            {

                var tmContinueExamMsg = Forward.NetExam.Common.Language.Instance.Get("ResultPage.WaitNewBilet", "Ожидание нового билета");
                SrvClient.Reregister();
                MainWindow.Current.ExecuteDefault(tmContinueExamMsg, false, false);
            }
        }
        #endregion

        #region Вспомогательные методы
        /// <summary>
        /// Records the current frame content (the same object, not a copy) and the hint;
        /// Dispatcher.Invoke keeps this synchronous when called from other threads.
        /// </summary>
        internal void SaveState()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(SaveState);
                return;
            }

            _state = new CliState
            {
                Page = mainFrame.Content,
                Text = tbInfo.Text
            };
        }

        /// <summary>
        /// Puts back the page and hint from the last SaveState; the testing status is not restored.
        /// </summary>
        internal void RestoreState()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RestoreState);
                return;
            }

            _state.Do(x =>
            {
                mainFrame.Content = x.Page;
                tbInfo.Text = x.Text;
            });
        }

        /// <summary>
        /// Sends a status only when it differs from the cached one. The cache is updated before the
        /// call, so after a failed send, the same value returns true without being sent again. For
        /// example, NotReady followed by NotReady sends once.
        /// </summary>
        private bool SetStatus(ClientTestingStatus value)
        {
            if (_testingStatus != value)
            {
                _testingStatus = value;

                return SrvClient.SetClientStatus(value);
            }
            return true;
        }
        #endregion

        #region Режим отладки
        /// <summary>
        /// Loads the Debug question set with the new-ticket button hidden and no status change.
        /// </summary>
        public void ExecuteDebug()
        {
            Btn_GetNewQuestion.Visibility = Visibility.Collapsed;
            tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("MainWindow.SelectQuestionByPicture", "Для выбора вопроса нажмите на его изображение или используйте стрелки на клавиатуре для перемещения по списку вопросов и клавишу <Enter> для выбора.");

            ServiceSettings.LoggerWrite("Окно - основные вопросы (ExecuteStartLesson)");

            var lesson = new LessonPage();
            lesson.LoadQuestions(LoadQuestionType.Debug);
            
            mainFrame.Content = lesson;
        }
        #endregion

        private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {

            // Numpad * moves keyboard focus to the new-ticket button so that Enter can press it,
            // as the review hint describes; as a preview handler it runs before the focused
            // control sees the key.
            if (e.Key == Key.Multiply)
            {
                Btn_GetNewQuestion.Focus();
                Keyboard.Focus(Btn_GetNewQuestion);
            }
        }
    }
}
