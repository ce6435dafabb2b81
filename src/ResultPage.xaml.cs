/*
 * Shows the exam outcome as a WPF control: a reason line, a passed or failed word, and buttons to
 * review errors or get a new ticket. The constructor fills the static labels through keyed lookups
 * on Language.Instance. Setting ResultPageType picks the reason and result texts and decides
 * whether the new-ticket button is shown. In the TimeOut case the result comes from StatusDone, so
 * StatusDone must be set before ResultPageType. Both button handlers pass control to
 * MainWindow.Current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NetExamClient
{
    /// <summary>
    /// Interaction logic for ResultPage.xaml
    /// </summary>
    public partial class ResultPage : UserControl
    {
        public ResultPage()
        {
            InitializeComponent();
            // Only the fixed labels are set here; tbResult stays as the markup leaves it until
            // ResultPageType is assigned.
            tbFactor.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.Factor", "Причина");
            txOcenka.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.Ocenka", "Оценка: ");
            BtnShowErrors.Content = Forward.NetExam.Common.Language.Instance.Get("ResultPage.ShowErrors", "Посмотреть ошибки");
            BtnGetNewTicket.Content = Forward.NetExam.Common.Language.Instance.Get("ResultPage.GetNewTicket", "Новый билет");
        }

        /// <summary>
        /// Only the TimeOut branch of the ResultPageType setter reads this, and only at the moment
        /// of assignment, so a later change does not update tbResult.
        /// </summary>
        public bool StatusDone { get; set; }

        private ResultPageType resultPageType;

        public ResultPageType ResultPageType
        {
            get {return resultPageType;}
            set
            {
                resultPageType = value;

                // A value that matches none of the cases leaves tbFactor with the constructor text
                // and tbResult unchanged.
                switch (resultPageType)
                {
                    case ResultPageType.AnswersCorrect:
                        tbFactor.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.AnswersCorrect", "Вы ответили правильно.");
                        tbResult.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.Done", "сдал");
                        break;
                    case ResultPageType.AnswerErrors:
                        tbFactor.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.AnswerErrors", "Вы превысили допустимое количество ошибок.");
                        tbResult.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.Undone", "не сдал");
                        break;
                    case ResultPageType.TimeOut:
                        tbFactor.Text = Forward.NetExam.Common.Language.Instance.Get("ResultPage.TimeOut", "Закончилось отведенное для ответов время.");
                        tbResult.Text = StatusDone ? 
                            Forward.NetExam.Common.Language.Instance.Get("ResultPage.Done", "сдал") 
                            : Forward.NetExam.Common.Language.Instance.Get("ResultPage.Undone", "не сдал");
                        break;
                }

                // This is recomputed on every assignment from the current client info, whatever
                // the result type.
                BtnGetNewTicket.Visibility = Service.SrvClient.ClientInfo.IsCanNewTicket ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BtnShowErrors_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.ExecuteViewErrors(false);
        }

        private void BtnGetNewTicket_Click(object sender, RoutedEventArgs e)
        {
            // In explicit mode a ticket is requested and the errors view opens with true.
            // Otherwise the client re-registers and the default view shows the waiting message.
            if (Service.SrvClient.ExplicitTicketMode)
            {
               Service.SrvClient.RequestNewTicket();
                MainWindow.Current.ExecuteViewErrors(true);
            }
            else
            {
                var s = Forward.NetExam.Common.Language.Instance.Get("ResultPage.WaitNewBilet", "Ожидание нового билета");

                Service.SrvClient.Reregister();
                MainWindow.Current.ExecuteDefault(s,false,false); 
            }
        }

        private void ResultPage_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Gives the show-errors button keyboard focus when the page loads, so the keyboard
            // acts on it first.
            Keyboard.Focus(BtnShowErrors);
        }
    }
}
