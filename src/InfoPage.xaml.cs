/*
 * Shows the instructions page while the ticket loads in the background. The start button stays
 * disabled until loading ends. Start comes from a click or Enter/Space, but only once the button
 * is enabled. A failed load is logged and sends the main window back to the default page with an
 * error message. The HTML shown depends on the test procedure in the shared client info.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Forward.NetExam.Common;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Service;
using NetExamClient.Settings;

namespace NetExamClient;

public partial class InfoPage
{
    public InfoPage()
    {
        InitializeComponent();
        txPicture.Text = Forward.NetExam.Common.Language.Instance.Get("InfoPage.Picture", "Обучающая картинка");
        BtnStart.Content = Forward.NetExam.Common.Language.Instance.Get("InfoPage.Loading", "Загрузка данных...");
        BtnStart.IsEnabled = false;

        BeginDownloadTickets();

        // The test procedure, cast to int, indexes this array, so it must be 0 or 1; a value of 1
        // gives InnerExamOld.html.
        string[] names = { "Old", "InnerExamOld" };

        var file = names[(int)SrvClient.ClientInfo.TestProcedure] + ".html";
        var path = Path.Combine(Environment.CurrentDirectory, file);
        // The HTML is looked up in the working directory; if the file is absent, the browser
        // control is left empty.
        if (File.Exists(path))
        {
            var uri = new Uri(path, UriKind.Absolute);
            webControl.Navigate(uri);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if ((e.Key == Key.Return) ||
            (e.Key == Key.Enter) ||
            (e.Key == Key.Space))
        {
            if (BtnStart.IsEnabled)
                MainWindow.Current.ExecuteStartLesson();
        }
    }

    void BeginDownloadTickets()
    {
        GC.Collect();
        var t = SrvClient.LoadTicket();
        Action enableStartButton = () =>
        {
            this.BeginInvokeInUIThread(() =>
            {
                BtnStart.Content = Forward.NetExam.Common.Language.Instance.Get("InfoPage.Start", "Начать тестирование");
                BtnStart.IsEnabled = true;
                // Focus is refused while the button is disabled, so it is given here as well.
                BtnStart.Focus();
                System.Windows.Input.Keyboard.Focus(BtnStart);
            });
        };

        // A null task means there is nothing to wait for, so the page can be started at once.
        if (t == null)
        {
            enableStartButton();
            return;
        }

        // Without pre-cached images, the empty continuation replaces the load task. Its Exception
        // is null even if loading failed, so the button is enabled either way and no error is
        // reported.
        if (!App.UsePreCachedImages)
            t = t.ContinueWith(_ => { });

        // The continuation may run off the UI thread, which is why enableStartButton marshals its
        // work through BeginInvokeInUIThread.
        t.ContinueWith(x =>
        {
            if (x.Exception == null)
            {
                enableStartButton();
                return;
            }

            ServiceSettings.LoggerWrite("GetTicketException: " + x.Exception.ToString());
            MainWindow.Current.ExecuteDefault(Forward.NetExam.Common.Language.Instance.Get("InfoPage.TicketLoadError", "Ошибка при загрузке билета"), true, true);
        });
    }


    private void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current.ExecuteStartLesson();
    }

    void InfoPage_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus is queued on the dispatcher at Render priority rather than set inline, so it runs
        // after pending higher-priority work.
        this.BtnStart.Dispatcher.BeginInvoke(new Action(() =>
        {
            BtnStart.Focusable = true;
            BtnStart.Focus();
            System.Windows.Input.Keyboard.Focus(BtnStart);
        }), System.Windows.Threading.DispatcherPriority.Render);
    }
}
