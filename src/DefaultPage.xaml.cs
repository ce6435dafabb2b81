/*
 * Shows a waiting page with a message that callers can set and a picture picked by the current
 * theme. Quit closes the main window, a debug button hands over to the main window's debug action,
 * and on load keyboard focus goes to Quit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forward.NetExam.Common;

namespace NetExamClient;

public partial class DefaultPage
{
    public DefaultPage()
    {
        InitializeComponent();
        BtnQuit.Content = Forward.NetExam.Common.Language.Instance.Get("DefaultPage.Quit", "Выход из программы");
    }

    public string MessageText { get => tbMessage.Text; set => tbMessage.Text = value; }

    public ImageSource DefaultPic { get; } = new BitmapImage(new Uri("pack://application:,,,/Pics/" + CommonConfiguration.ThemeStyleName + "/default_pic_big.png"));

    private void BtnQuit_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current.Close();
    }

    private void BtnDebug_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Current.ExecuteDebug();
    }

    void DefaultPage_OnLoaded(object sender, RoutedEventArgs e)
    {
        System.Windows.Input.Keyboard.Focus(BtnQuit);
    }
}
