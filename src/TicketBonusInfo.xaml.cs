using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Forward.NetExam.Common;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Service;
using SharedNetExam.WCF;
using System.Timers;

namespace NetExamClient {
    /// <summary>
    /// Interaction logic for TicketBonusInfo.xaml
    /// </summary>
    public partial class TicketBonusInfo {
        /// <summary>
        /// Holds the most recently constructed instance; it is assigned at the end of the
        /// constructor.
        /// </summary>
        private static TicketBonusInfo thisPage;
        public static TicketBonusInfo Current { get => thisPage; }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so UI work in the handler goes through the
        /// Dispatcher.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer(1000);
        TimeSpan TimeOut = TimeSpan.FromSeconds(10);

        public TicketBonusInfo()
        {
            Resources.Add("TicketBonusInfo.Answer10Questions", Forward.NetExam.Common.Language.Instance.Get("TicketBonusInfo.Answer10Questions", "Вы допустили 2 ошибки в разных блоках. Ответьте на 10 дополнительных вопросов."));
            Resources.Add("TicketBonusInfo.Answer5Questions", Forward.NetExam.Common.Language.Instance.Get("TicketBonusInfo.Answer5Questions", "Вы допустили 1 ошибку. Ответьте на 5 дополнительных вопросов"));
            InitializeComponent();
            txStart.Text = Forward.NetExam.Common.Language.Instance.Get("TicketBonusInfo.Start", "Тестирование начнется через ");
            txSecond.Text = Forward.NetExam.Common.Language.Instance.Get("TicketBonusInfo.Second", " секунд");
            // Until the bonus ticket arrives, the button stays disabled and the panel dimmed, and
            // the countdown does not start.
            if (SrvClient.TicketBonus == null)
            {
                BtnOk.Content = Forward.NetExam.Common.Language.Instance.Get("TicketBonusInfo.TicketIsLoading", "Загрузка билета...");
                BtnOk.IsEnabled = false;
                spPanel.Opacity = 0.2;
                SrvClient.TicketBonusAvailable += TicketLoaded;
            }
            else
                InitializeTimer();
            thisPage = this;
        }

        private void InitializeTimer()
        {
            // The page was left (Abort) before the ticket came.
            if (timer == null) return;
            BtnOk.Content = Forward.NetExam.Common.Language.Instance.Get("TicketBonusInfo.Ok", "Ответить на дополнительные вопросы");
            BtnOk.IsEnabled = true;
            spPanel.Opacity = 1;
            tbQuestionCount.Text = SrvClient.TicketBonus.Questions
                .Count(q => LessonUtility.BonusBlocks.Contains(q.BlockNum)).ToString();
            timer.Elapsed += timer_Elapsed;
            timer.Enabled = true;

            BtnOk.Focus();
            Keyboard.Focus(BtnOk);
        }

        private void TicketLoaded(Object sender, EventArgs e)
        {
            // Unsubscribes on the first notification so the countdown is set up only once.
            SrvClient.TicketBonusAvailable -= TicketLoaded;
            // InitializeTimer touches controls, so it is queued to the UI thread.
            this.BeginInvokeInUIThread(InitializeTimer);
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Starting from 10 s, ticks 1 to 10 show 9 down to 0, and the eleventh tick starts the
            // session.
            if (TimeOut == TimeSpan.Zero)
                BtnOk_Click(this, null);
            else
                TimeOut = TimeOut.Add(-TimeSpan.FromSeconds(1));
            // Pads to two characters, so 9 shows as " 9".
            this.Dispatcher.Invoke((Action)delegate () { tbTimeOut.Text = String.Format("{0,2:d}", TimeOut.Seconds); });

            //need for filtering methods of key pressing
            this.Dispatcher.BeginInvoke((Action)delegate ()
            {
                this.Focus();
                this.BtnOk.Focus();
                Keyboard.Focus(this.BtnOk);
            }, DispatcherPriority.Render);
        }

        void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            StartBonusSession();
        }

        void StartBonusSession()
        {
            // Stopped first so later ticks cannot start the session again. Invoke lets this run
            // from either the timer thread or the UI thread. A tick already under way when the
            // page was left starts nothing.
            timer?.Stop();
            this.Dispatcher.Invoke((Action)delegate()
            {
                if (MainWindow.Current.mainFrame.Content == this)
                    MainWindow.Current.ExecuteStartBonusLesson();
            });
        }

        /// <summary>
        /// Called when the page is left: stops the countdown, or the wait for the ticket.
        /// </summary>
        public void Abort() {
            SrvClient.TicketBonusAvailable -= TicketLoaded;
            if (timer != null) {
                timer.Enabled = false;
                timer = null;
            }
        }

        private void TicketBonusInfo_OnPreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                // Nothing until the ticket is in and the button enabled; handled, so the focused
                // button does not start the session a second time.
                if (BtnOk.IsEnabled)
                    StartBonusSession();
                e.Handled = true;
            }
        }
    }
}
