/*
 * Page for the main window that maximizes the application's main window each time the page's
 * Loaded handler runs.
 */
using System.Windows;
using System.Windows.Controls;
using NetExamClient;

namespace NetExamClient.View {
  /// <summary>
  /// Interaction logic for DefaultPage.xaml
  /// </summary>
  public partial class DefaultPage : UserControl {
    public DefaultPage() {
      this.InitializeComponent();
    }
    private void DefaultPage_OnLoaded(object sender, RoutedEventArgs e) {
      Application.Current.MainWindow.WindowState = WindowState.Maximized;
    }
  }
}
