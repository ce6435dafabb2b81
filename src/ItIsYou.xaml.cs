/*
 * Asks the examinee to confirm their identity and shows the inspector's name on the main window.
 * OK, Enter or Space confirms; Cancel or Escape declines. Either answer is stored on the shared
 * client info and sent through ItIsMe. Confirming then moves on to the info page, and declining
 * returns to the default page. Left, Right and Multiply move focus between the buttons.
 */
using System.Windows;
using System.Windows.Input;
using Forward.NetExam.Common;
using NetExamClient.Service;

namespace NetExamClient;

public partial class ItIsYou
{
    public ItIsYou()
    {
        InitializeComponent();
        txCategoryTS.Text = Forward.NetExam.Common.Language.Instance.Get("ItIsYou.CategoryOrSubcategory", "Категория: ");
        BtnOk.Content = Forward.NetExam.Common.Language.Instance.Get("ItIsYou.Ok", "Подтвердить данные");
        BtnCancel.Content = Forward.NetExam.Common.Language.Instance.Get("ItIsYou.Cancel", "Отмена");
        // Without client info the inspector name on the main window is left as it was.
        if (SrvClient.ClientInfo == null) return;
        MainWindow.Current.tbInspectorName.Text = SrvClient.ClientInfo.InspectorName;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if ((e.Key == Key.Return) ||
            (e.Key == Key.Enter) ||
            (e.Key == Key.Space))
        {
            ExecuteSendData(true);
        }
        else
        if (e.Key == Key.Escape)
        {
            ExecuteSendData(false);
        }

        // The base handler still runs after the page handles these keys.
        base.OnKeyDown(e);
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        ExecuteSendData(true);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        ExecuteSendData(false);
    }

    void ExecuteSendData(bool isOk)
    {
        // Without client info there is nothing to confirm or send: the waiting page comes back.
        if (SrvClient.ClientInfo == null)
        {
            MainWindow.Current.ExecuteDefault("", true, true);
            return;
        }
        // The answer is stored on the shared client info before ItIsMe is called. The page to show
        // next is chosen only after that call returns.
        SrvClient.ClientInfo.IsOk = isOk;
        SrvClient.ItIsMe();
        if (isOk)
            MainWindow.Current.ExecuteInfo();
        else
            MainWindow.Current.ExecuteDefault("", true, true);
    }

    /// <summary>
    /// Preview handler: Right and Left move focus that way; Multiply moves focus to the previous
    /// element.
    /// </summary>
    private void ItIsYou_OnKeyDown(object sender, KeyEventArgs e)
    {
        //changeFocus
        if (e.Key == Key.Right) this.MoveFocus(new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Right));
        if (e.Key == Key.Left) this.MoveFocus(new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Left));
        if (e.Key == Key.Multiply) this.MoveFocus(new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Previous));
    }

    void ItIsYou_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus starts on OK, so the first Enter or Space press confirms.
        BtnOk.Focus();
        System.Windows.Input.Keyboard.Focus(BtnOk);
    }
}
