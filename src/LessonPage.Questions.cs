/*
 * Runs the question grid of a test. LoadQuestions fills it for the chosen mode, sets the time
 * budget and creates a 300 ms timer and stopwatch, and QuestionsView_OnLoaded starts them in the
 * two testing modes. Each tick moves the time by the stopwatch reading and resyncs it with the
 * server, then shows it or leaves the page when time or the connection ends. Clicking a cell opens
 * QuestionPreview through QuestionPreviewShow, and QuestionPreviewHide restores the saved info
 * text and moves on. ValidateLesson refreshes the unanswered count and calls Abort before opening
 * a result page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forward.NetExam.Common;
using Forward.Toolkit;
using Forward.Toolkit.Controls;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Managers;
using NetExamClient.Service;
using NetExamClient.Settings;
using NLog;
using SharedNetExam;
using SharedNetExam.WCF;
using Timer = System.Timers.Timer;

namespace NetExamClient
{
    public partial class LessonPage : UserControl
    {
        #region Instance
        /// <summary>
        /// Holds the most recently constructed page, set in the constructor; Current, the static
        /// display handler and ConvertX/ConvertY all reach the grid through it rather than through
        /// an instance.
        /// </summary>
        private static LessonPage _thisPage = null;
        public static LessonPage Current
        {
            get
            {
                return _thisPage;
            }
        }
        #endregion

        #region Control Properties

        #endregion

        /// <summary>
        /// Swaps the grid for the single-question preview of the selected item; it must run before
        /// QuestionPreviewHide, which puts back the info text saved here.
        /// </summary>
        public void QuestionPreviewShow()
        {
            // In error review the server is not told about viewing; in the other modes it gets the
            // selected question with true, matched by false in QuestionPreviewHide.
            if (LoadQuestionType != LoadQuestionType.ViewErrors)
            {
                SrvClient.SetViewQuestion(QuestionsView.SelectedItem as QuestionContract, true);
            }

            infoTextBackup = MainWindow.Current.tbInfo.Text;
            if (LoadQuestionType == LoadQuestionType.ViewErrors)
            {
                MainWindow.Current.tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("LessonPage.ViewErrors", "Выбранный вами вариант ответа отмечен галочкой. Правильный ответ выделен зеленым цветом, неправильный - красным. В правой части окна находится подробный комментарий к вопросу.");
            }
            else
            {
                MainWindow.Current.tbInfo.Text = Forward.NetExam.Common.Language.Instance.Get("LessonPage.Ticket", "Выберите ответ, кликнув на нем левой кнопкой мыши, либо нажав соответствующую цифру на клавиатуре. Подтвердите ответ повторным нажатием, либо нажмите на кнопку «Принять ответ».");
            }
            QuestionPreview.Visibility = Visibility.Visible;
            QuestionsView.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Returns from the preview to the grid and then moves the selection on; in testing modes
        /// the move skips to an unanswered question, in error review it takes the next one of any
        /// state.
        /// </summary>
        public void QuestionPreviewHide()
        {
            var selectedItem = QuestionsView.SelectedItem as QuestionContract;
            if (LoadQuestionType != LoadQuestionType.ViewErrors)
            {
                if (selectedItem != null)
                {
                    SrvClient.SetViewQuestion(selectedItem, false);
                }
            }
            MainWindow.Current.tbInfo.Text = infoTextBackup;

            QuestionPreview.Visibility = Visibility.Collapsed;
            QuestionsView.Visibility = Visibility.Visible;
            
            // Refreshes the state of the question that was open before the selection moves away
            // from it.
            selectedItem.Do(x =>
                                {
                                    x.UpdateState();
                                });
            // Queued at Render priority so the move runs after the grid, just made visible, has
            // had a chance to lay out, when item containers can be found and focused.
            this.Dispatcher.BeginInvoke(() => GotoNextItem(false, LoadQuestionType != LoadQuestionType.ViewErrors ? false : (bool?)null), DispatcherPriority.Render);
        }
        #region Methods
        /// <summary>
        /// Question list shown in Debug mode; being static, it is shared by every page instance.
        /// </summary>
        public static ObservableCollection<QuestionContract> _debugContracts = new ObservableCollection<QuestionContract>();
        public static readonly DependencyProperty LoadQuestionTypeProperty = DependencyProperty.Register(
            "LoadQuestionType",
            typeof(LoadQuestionType),
            typeof(LessonPage),
            new UIPropertyMetadata()
            );
        #endregion
        private readonly System.Threading.ManualResetEventSlim _serverPingFlag = new System.Threading.ManualResetEventSlim(false);
        public LessonPage()
        {
            _thisPage = this;

            InitializeComponent();
            // The subscription is on a static system event, and its handler acts on whichever page
            // is Current, not on this instance in particular.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        ~LessonPage()
        {
        }
        /// <summary>
        /// After a display change, measures the current page with unbounded size so its layout is
        /// recomputed for the new screen.
        /// </summary>
        static void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (Current != null)
            {
                Current.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
        }
        /// <summary>
        /// Mode passed to the last LoadQuestions call; it selects the timer use, navigation filter
        /// and server calls of the other handlers, and as a dependency property it can be bound
        /// from XAML.
        /// </summary>
        public LoadQuestionType LoadQuestionType
        {
            get
            {
                return ((LoadQuestionType)GetValue(LoadQuestionTypeProperty));
            }
            protected set
            {
                SetValue(LoadQuestionTypeProperty, value);
            }
        }
        /// <summary>
        /// Must run before the grid loads: it creates the timer and stopwatch that
        /// QuestionsView_OnLoaded starts and fills ItemsSource for the mode. A failure in the
        /// Ticket, TicketBonus or ViewErrors setup is logged with the ticket state and rethrown.
        /// </summary>
        public void LoadQuestions(LoadQuestionType questionType)
        {
            ServiceSettings.LoggerWrite($"LessonPage.LoadQuestions({questionType.ToString()})");

            // A fresh timer and stopwatch on each call; once started, the timer ticks every 300
            // ms.
            _watch = new Stopwatch();
            _timer = new Timer();
            _timer.Elapsed += timer_Elapsed;
            _timer.Interval = 300;
            LoadQuestionType = questionType;
            switch (questionType)
            {
                case LoadQuestionType.Ticket:
                    var ticket = SrvClient.Ticket;
                    try
                    {
                        QuestionsView.ItemsSource = ticket.Questions;
                        if (SrvClient.ClientInfo.IsLimitedTime)
                        {
                            // With a limited session the value counts down from the server-given
                            // budget; otherwise it starts at zero and timer_Elapsed counts it up.
                            _timeOut = SrvClient.ClientInfo.TimeOut;
                        }
                        else
                        {
                            _timeOut = TimeSpan.Zero;
                        }

                        SrvClient.StartTestingSession();
                        QuestionPreview.TestQuestionPreviewMode = TestQuestionPreviewMode.Testing;
                        MainWindow.Current.tbQuestionInfo.Text = ticket.Questions.Count.ToString();
                        SrvClient.SetClientStatus(ClientTestingStatus.Testing);
                    }
                    catch (Exception ex)
                    {
                        ServiceSettings.LoggerWrite($"LessonPage.LoadQuestions({questionType.ToString()}) failed. Ticket is {(ticket == null ? "" : "not ")}set. Error: {ex}");
                        throw;
                    }
                    break;
                case LoadQuestionType.Debug:
                    try
                    {
                        QuestionsView.ItemsSource = _debugContracts;
                        // Debug mode gets a fixed 20-second budget.
                        _timeOut = TimeSpan.FromSeconds(20);
                    }
                    catch (Exception)
                    {

                        throw;
                    }
                    break;
                case LoadQuestionType.TicketBonus:
                    var ticketBonus = SrvClient.TicketBonus;
                    try
                    {
                        // Only questions whose block is in BonusBlocks are shown, and the count
                        // put in tbQuestionInfo uses the same filter.
                        QuestionsView.ItemsSource = ticketBonus.Questions.Where(q => LessonUtility.BonusBlocks.Contains(q.BlockNum));
                        // Five minutes per bonus block: with 3 blocks the budget is 15 minutes.
                        _timeOut = TimeSpan.FromMinutes(LessonUtility.BonusBlocks.Count() * 5);

                        SrvClient.StartTestingSession();
                        QuestionPreview.TestQuestionPreviewMode = TestQuestionPreviewMode.Testing;
                        MainWindow.Current.tbQuestionInfo.Text = ticketBonus.Questions.Count(q => LessonUtility.BonusBlocks.Contains(q.BlockNum)).ToString();

                        // If sending the active blocks fails, the break leaves the switch before
                        // the status is set to ProbationTesting; the questions and session are
                        // already set up by then.
                        if (!SrvClient.SendActiveBlocks())
                        {
                            break;
                        }
                        SrvClient.SetClientStatus(ClientTestingStatus.ProbationTesting);
                    }
                    catch (Exception ex)
                    {
                        ServiceSettings.LoggerWrite($"LessonPage.LoadQuestions({questionType.ToString()}) failed. Bonus Ticket is {(ticketBonus == null ? "" : "not ")}set. Error: {ex}");
                        throw;
                    }
                    break;
                case LoadQuestionType.ViewErrors:
                    var ticketErrorView = SrvClient.Ticket;
                    var ticketBonusErrorView = SrvClient.TicketBonus;
                    try
                    {
                        // Error review lists the main ticket's questions followed by the bonus
                        // ones in BonusBlocks, when a bonus ticket exists; no time budget or
                        // session is started.
                        var questions = ticketErrorView.Questions.ToList();
                        if (ticketBonusErrorView != null)
                            questions.AddRange(ticketBonusErrorView.Questions.Where(q => LessonUtility.BonusBlocks.Contains(q.BlockNum)));

                        QuestionsView.ItemsSource = questions;
                        QuestionPreview.TestQuestionPreviewMode = TestQuestionPreviewMode.Preview;
                        // Shows the number of unanswered questions: 20 questions with 17 answered
                        // gives 3.
                        MainWindow.Current.tbQuestionInfo.Text = $"{questions.Count() - questions.Count(q => q.IsAnswered)}";
                    }
                    catch (Exception ex)
                    {
                        ServiceSettings.LoggerWrite($"LessonPage.LoadQuestions({questionType.ToString()}) failed. Ticket is {(ticketErrorView == null ? "" : "not ")}set. Bonus Ticket is {(ticketBonusErrorView == null ? "" : "not ")}set. Error: {ex}");
                        throw;
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on each 300 ms tick. The body goes through BeginInvokeInUIThread because
        /// System.Timers.Timer raises Elapsed on a pool thread while the body reads and writes
        /// controls.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Timer timer = (Timer)sender;
            this.BeginInvokeInUIThread(() =>
            {
                // Должно работать только на окне приветствия, пока не появился основной вид вопросов и переменная еще не заполнена
                if (!QuestionsView.IsInitialized)
                {
                    ServiceSettings.LoggerWrite("QuestionsView.IsInitialized == false");
                    return;
                }

                //Обновить таймер.
                _timeOut = SrvClient.ClientInfo.IsLimitedTime ?
                    _timeOut.Subtract(_watch.Elapsed) :
                    _timeOut.Add(_watch.Elapsed);
                // The time has just moved by the stopwatch reading, down when limited and up
                // otherwise; restarting makes the next tick add only the time since now. Example:
                // 10:00 left and 0.3 s elapsed gives 9:59.7.
                _watch.Restart();

                // The server's remaining time wins when the local countdown drifts from it by more
                // than 3 seconds: local 9:50 against server 9:45 resets to 9:45.
                var serverTimeOut = SrvClient.GetTimeOut();
                if (SrvClient.ClientInfo.IsLimitedTime)
                {
                    if (Math.Abs((_timeOut - serverTimeOut).TotalSeconds) > 3)
                    {
                        _timeOut = serverTimeOut;
                    }
                }

                // While the service connection is open the page is enabled and the clock reads
                // hh:mm:ss when at least one hour remains, else mm:ss; 1 h 5 min 3 s shows
                // 01:05:03.
                if (SrvClient.IsOpen)
                {
                    IsEnabled = true;
                    //Если время еще не вышло продолжить вывод на состояния.
                    if (_timeOut.Hours > 0)
                    {
                        MainWindow.Current.tbTimeOut.Text =
                            string.Format("{0}:{1}:{2}",
                                _timeOut.Hours < 10 ? "0" + _timeOut.Hours : _timeOut.Hours.ToString(),
                                _timeOut.Minutes < 10 ? "0" + _timeOut.Minutes : _timeOut.Minutes.ToString(),
                                _timeOut.Seconds < 10 ? "0" + _timeOut.Seconds : _timeOut.Seconds.ToString());
                    }
                    else
                    {
                        MainWindow.Current.tbTimeOut.Text =
                            string.Format("{0}:{1}",
                                _timeOut.Minutes < 10 ? "0" + _timeOut.Minutes : _timeOut.Minutes.ToString(),
                                _timeOut.Seconds < 10 ? "0" + _timeOut.Seconds : _timeOut.Seconds.ToString());
                    }
                    //Если время истекло, необходимо перейти на следующую страницу приложения.
                    if (SrvClient.ClientInfo.IsLimitedTime && _timeOut <= TimeSpan.Zero)
                    {
                        //Несоответствия времени
                        if (serverTimeOut <= TimeSpan.Zero)
                        {
                            // Only when the server also reports no time left does the test end:
                            // the timer stops first so no further ticks fire, then the TimeOut
                            // result page opens.
                            Abort();
                            MainWindow.Current.ExecuteResult(ResultPageType.TimeOut);
                        }
                        //Если таймер сбился. Значит ошибка в системном времени. Разрешим продолжать с серверным временем
                        else
                        {
                            _timeOut = serverTimeOut;
                        }
                    }
                }
                else // Если сервер уже не доступен, запускаем ExecuteDefault(), чтобы перейти на стартовую страницу 
                {
                    // Checking Enabled means a tick already queued after Abort stopped the timer
                    // does not send the user back to the start page.
                    if (timer.Enabled)
                    {
                        MainWindow.Current.ExecuteDefault("", true, true);
                    }
                }
            }
            );
        }
        /// <summary>
        /// Stops the tick timer and the stopwatch; it is called before each navigation to a result
        /// page so the clock no longer acts, and does nothing before LoadQuestions has created the
        /// timer.
        /// </summary>
        public void Abort()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _watch.Stop();
            }
        }

        //Связь с конфигом и текущим билетом. Автоматически корректирует интерфейс.
        public void ValidateLesson()
        {
            // Nothing is checked in error review, where answers are only being looked at.
            if (LoadQuestionType == LoadQuestionType.ViewErrors)
                return;

            // During a retry (TryAgain) the bonus ticket is counted, otherwise the main ticket.
            var questions = ((LessonUtility.TryAgain ? 
                                SrvClient.TicketBonus : 
                                SrvClient.Ticket) as TicketContract)
                            .With(t => t.Questions);

            // With no questions the counter is cleared; on a retry only unanswered questions in
            // BonusBlocks count, otherwise every unanswered question.
            if (questions == null)
            {
                MainWindow.Current.tbQuestionInfo.Text = "";
            }
            else if (LessonUtility.TryAgain)
            {
                MainWindow.Current.tbQuestionInfo.Text = $"{questions.Count(q => LessonUtility.BonusBlocks.Contains(q.BlockNum) && !q.IsAnswered)}";
            }
            else
            {
                MainWindow.Current.tbQuestionInfo.Text = $"{questions.Count(q => !q.IsAnswered)}";
            }


            // Checked in order, each stopping the timer before opening a result page: end of the
            // lesson (correct or with errors), no next question left (errors), then server time
            // exhausted in a limited session, which still shows AnswersCorrect when IsCorrect
            // holds.
            if (LessonUtility.IsEnd())
            {
                Abort();
                MainWindow.Current.ExecuteResult(LessonUtility.IsCorrect ? ResultPageType.AnswersCorrect : ResultPageType.AnswerErrors);
            }
            // вопросы закончились, разрешается продолжить, по второму кругу
            else if (!LessonUtility.CanNext())
            {
                Abort();
                MainWindow.Current.ExecuteResult(ResultPageType.AnswerErrors);
            }
            else if (SrvClient.GetTimeOut() == TimeSpan.Zero && SrvClient.ClientInfo.IsLimitedTime)
            {
                Abort();

                // АХТУНГ!!! время кончилось, закрыть возможность дальше продолжить  тест.
                MainWindow.Current.ExecuteResult(LessonUtility.IsCorrect ? ResultPageType.AnswersCorrect : ResultPageType.TimeOut);
            }
        }
        #region Private Members
        /// <summary>
        /// Keeps the preview bound to whatever the grid selects.
        /// </summary>
        private void QuestionsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            QuestionPreview.DataContext = QuestionsView.SelectedItem;
        }
        /// <summary>
        /// Width of one of the 5 columns after reserving 5 pixels: a 505-pixel grid gives (505 − 5)
        /// / 5 = 100.
        /// </summary>
        public int ItemWidth
        {
            get
            {
                return (int)(QuestionsView.ActualWidth - 5)/ColumnCount;
            }
        }
        public int ColumnCount
        {
            get
            {
                return 5;
            }
        }
        /// <summary>
        /// Example: 12 items give (12 + 4) / 5 = 3 rows.
        /// </summary>
        public int RowCount
        {
            get
            {
                // A last row that is not full still counts.
                return (QuestionsView.Items.Count + ColumnCount - 1) / ColumnCount;
            }
        }
        /// <summary>
        /// Example: a 600-pixel-high grid with 3 rows gives 200 per item.
        /// </summary>
        public int ItemHeight
        {
            get
            {
                // At least one row is used as divisor, so an empty list does not divide by zero.
                return (int)QuestionsView.ActualHeight /(RowCount > 0 ? RowCount : 1);
            }
        }
        #endregion
        /// <summary>
        /// Element that received the last left-button press; a click counts only when the release
        /// happens over the same element.
        /// </summary>
        private object mouseDown = null;
        private void QuestionBorder_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseDown = sender;
            e.Handled = true;
        }

        private void QuestionBorder_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender.Equals(mouseDown))
            {
                var dObj = (sender as FrameworkElement).DataContext;
                QuestionsView.SelectedItem = dObj;
                // Opening the preview needs a selection; SelectedIndex stays -1 when the clicked
                // element's DataContext is not in the list.
                if (QuestionsView.SelectedIndex != -1)
                {
                    QuestionPreviewShow();
                }
            }
        }


        /// <summary>
        /// The bound command opens the preview for the current selection, as a click does.
        /// </summary>
        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (QuestionsView.SelectedIndex != -1)
            {
                QuestionPreviewShow();
            }
        }

        /// <summary>
        /// Keyboard focus on a cell selects its question and points the preview at it, so focus and
        /// selection stay in step during arrow navigation.
        /// </summary>
        private void QuestionBorder_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var dObj = (sender as FrameworkElement).DataContext;
            QuestionsView.SelectedItem = dObj;
            QuestionPreview.DataContext = dObj;
        }

        /// <summary>
        /// Same as the keyboard-focus handler, for logical focus.
        /// </summary>
        private void QuestionBorder_OnGotFocus(object sender, RoutedEventArgs e)
        {
            var dObj = (sender as FrameworkElement).DataContext;
            QuestionsView.SelectedItem = dObj;
            QuestionPreview.DataContext = dObj;
        }

        /// <summary>
        /// Gives the hovered item a ScaleTransform at 1:1 whose centre depends on its place in the
        /// grid; clearing RenderTransform first replaces any transform set earlier.
        /// </summary>
        private void ListBoxItem_MouseEnter(object sender, MouseEventArgs e)
        {
            var scale = new ScaleTransform(1, 1);
            scale.CenterX = ConvertX(sender as ListBoxItem);
            scale.CenterY = ConvertY(sender as ListBoxItem);
            (sender as ListBoxItem).RenderTransform = null;
            (sender as ListBoxItem).RenderTransform = scale;
            GC.Collect();
        }

        /// <summary>
        /// Horizontal centre for the hover scale: 0 for the first column, the item width for the
        /// last, half the width otherwise, so an enlarged cell grows away from the side edges. The
        /// index lists cover six rows of five.
        /// </summary>
        public double ConvertX(ListBoxItem value)
        {
            var firstColumnIndexes = new int[] { 0, 5, 10, 15, 20, 25 };
            var lastColumnIndexes = new int[] { 4, 9, 14, 19, 24, 29 };

            var contract = value.DataContext as QuestionContract;


            var itemIndex = Current.QuestionsView.Items.IndexOf(contract);
            if (firstColumnIndexes.Contains(itemIndex))
            {
                return 0;
            }
            if (lastColumnIndexes.Contains(itemIndex))
            {
                return Current.ItemWidth;
            }
            return Current.ItemWidth/2;
        }
        /// <summary>
        /// Vertical centre for the hover scale, by the same idea: the bottom edge for the last
        /// ColumnCount items, the top edge for the first row, the middle otherwise.
        /// </summary>
        public double ConvertY(ListBoxItem value)
        {
            var contract = value.DataContext as QuestionContract;
            // With exactly one full row each item is both first and last, so the middle is used.
            if (Current.QuestionsView.Items.Count == Current.ColumnCount)
            {
                return Current.ItemHeight / 2;
            }
            var itemIndex = Current.QuestionsView.Items.IndexOf(contract);
            // This tests the last 5 items rather than the last row: with 12 items, indexes 7 to 11
            // get the bottom edge.
            if (itemIndex >= Current.QuestionsView.Items.Count - Current.ColumnCount)
            {
                return Current.ItemHeight;
            }
            if (itemIndex < Current.ColumnCount)
            {
                return 0;
            }
            return Current.ItemHeight/2;

        }

        /// <summary>
        /// Selects and focuses the first question once the grid loads, and only then starts the
        /// timer and stopwatch for Ticket and TicketBonus; error review and Debug run no clock.
        /// </summary>
        private void QuestionsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            QuestionsView.SelectedIndex = 0;
            if (QuestionsView.SelectedItem != null)
            {
                var container = QuestionsView.ItemContainerGenerator.ContainerFromIndex(QuestionsView.SelectedIndex);
                if (container != null)
                {
                    (container as ListBoxItem).Focus();
                }
            }
            else
            {
                QuestionsView.Focus();
            }
            if (LoadQuestionType == LoadQuestionType.Ticket || LoadQuestionType == LoadQuestionType.TicketBonus)
            {
                _timer.Do(x => {  x.Start(); });
                _watch.Do(x=> x.Start());
            }
        }

        /// <summary>
        /// Right and Left arrows move to the next or previous question, skipping answered ones
        /// except in error review; marking the keys handled keeps the list's own arrow handling
        /// from also running.
        /// </summary>
        private void QuestionsView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                GotoNextItem(false, LoadQuestionType != LoadQuestionType.ViewErrors ? false : (bool?)null);
                e.Handled = true;
            }
            if (e.Key == Key.Left)
            {
                GotoNextItem(true, LoadQuestionType != LoadQuestionType.ViewErrors ? false : (bool?)null);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Moves forward, or backward when reverse is set; isAnswers filters by IsAnswered, null
        /// lets any item through. A first pass takes the first passing item after the current one,
        /// a second wraps to the first passing item, possibly the current one; none clears the
        /// selection. With false, five items, index 3 selected and 4 answered gives index 0 if
        /// unanswered.
        /// </summary>
        private void GotoNextItem(bool reverse, bool? isAnswers)
        {
            QuestionContract nextItem = null;
            bool found = false;
            var items = reverse ? QuestionsView.ItemsSource.Cast<QuestionContract>().Reverse() : QuestionsView.ItemsSource.Cast<QuestionContract>();
            //пробуем найти следуюший вопрос у которого состоние, такое же как и у выбранного
            foreach (var item in items)
            {
                if (item == QuestionsView.SelectedItem)
                    found = true;
                else
                {
                    if (found)
                    {
                        if (isAnswers != null && item.IsAnswered != isAnswers)
                            continue;

                        nextItem = item;
                        break;
                    }
                }
            }
            //если не удалось, ищем любой, главное что бы не отвеченный и не текущий
            if (nextItem == null)
            {
                foreach (var item in items)
                {
                    if (isAnswers != null && item.IsAnswered != isAnswers)
                        continue;

                    nextItem = item;
                    break;
                }
            }

            // Focus goes to the list and then, when its container exists, to the selected cell, so
            // arrow keys keep working from there.
            QuestionsView.SelectedItem = nextItem;
            QuestionsView.Focus();
            if (QuestionsView.SelectedItem != null)
            {
                QuestionsView.ScrollIntoView(QuestionsView.SelectedItem);
                var container = QuestionsView.ItemContainerGenerator.ContainerFromIndex(QuestionsView.SelectedIndex);
                if (container != null)
                {
                    (container as ListBoxItem).Focus();
                }
                //если текущего элемента не видно, попробуем проскроллить, чтобы его получить
                if (container == null)
                {
                    // The panel virtualizes, so an off-screen item may have no container yet;
                    // containers are made for up to 10 items each side, clamped to the list (index
                    // 5 of 30 gives 0 to 15), then scroll and lookup are retried.
                    var indexFrom = QuestionsView.SelectedIndex - 10 > 0 ? QuestionsView.SelectedIndex - 10 : 0;
                    var indexTo = QuestionsView.SelectedIndex + 10 < QuestionsView.Items.Count - 1 ? QuestionsView.SelectedIndex + 10 : QuestionsView.Items.Count - 1;
                    //грубо, но работает, пробуем получить элементы вокруг текущего в 10 направлениях
                    virtualizingWrapPanel.CreateContainers(indexFrom, indexTo);

                    //пробуем заново
                    QuestionsView.ScrollIntoView(QuestionsView.SelectedItem);
                    container = QuestionsView.ItemContainerGenerator.ContainerFromIndex(QuestionsView.SelectedIndex);
                    if (container != null)
                    {
                        (container as ListBoxItem).Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Panel hosting the grid cells, captured when it loads; GotoNextItem uses it to create
        /// missing containers.
        /// </summary>
        private VirtualizingWrapPanel virtualizingWrapPanel;

        private void VirtualizingWrapPanel_OnLoaded(object sender, RoutedEventArgs e)
        {
            virtualizingWrapPanel = sender as VirtualizingWrapPanel;
        }
        /// <summary>
        /// Info text saved by QuestionPreviewShow and put back by QuestionPreviewHide.
        /// </summary>
        private string infoTextBackup;
    }
}
