/*
 * Info page hosting a web browser whose page is filled with the student's category, name and
 * birthday from the info view model after each navigation. A separate window, owned by the main
 * window, is shown and hidden along with this page. A click in that window, or Space or Enter,
 * runs the start-exam command and then the command to go back. The browser's address comes through
 * an attached property whose change handler subscribes the fill handler before it sets the source.
 */
using NLog;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Catel.IoC;
using Catel.MVVM;
using Forward.Toolkit;
using Forward.Toolkit.WPF.Extensions;
using mshtml;
using NetExamClient.ViewModels;

namespace NetExamClient.Views {
  /// <summary>
  /// Interaction logic for Info.xaml
  /// </summary>
  public partial class Info : UserControl {
    private static readonly NLog.ILogger s_logger = NLog.LogManager.GetCurrentClassLogger();
    private WindowOnTop _windowOnTop;

    public Info() {
      this.InitializeComponent();
      _windowOnTop = new WindowOnTop() {
        Owner = System.Windows.Application.Current.MainWindow,
      };
      // The view model is looked up when the event fires, not when the page is built, and starting
      // the exam comes before going back.
      _windowOnTop.MouseUp += (a, e) => {
        var model = Catel.IoC.ServiceLocator.Default.ResolveType<IViewModelManager>().GetFirstOrDefaultInstance<InfoViewModel>();
        model.StartExam.Execute();
        model.GoToPrevWindowCommandCommand.Execute();
      };
      _windowOnTop.KeyDown += (sender, args) => {
        if (args.Key == Key.Space || args.Key == Key.Return) {
          var model = Catel.IoC.ServiceLocator.Default.ResolveType<IViewModelManager>().GetFirstOrDefaultInstance<InfoViewModel>();
          model.StartExam.Execute();
          model.GoToPrevWindowCommandCommand.Execute();
        }
      };
      this.IsVisibleChanged += (s, e) => {
        if ((bool)e.NewValue) {
          Forward.Toolkit.Win32.User32.BringToFront(Process.GetCurrentProcess().MainWindowHandle);
          Keyboard.Focus(this);
          s_logger.Info("I: IsVisibleChanged: " + e.NewValue);
        }
      };
      // Starts the browser on a minimal empty page until an address is bound.
      Browser.NavigateToString("<html><body><h1></h1></body></html>");
    }

    /// <summary>
    /// Attached property of type Uri, and its change handler ignores a null value, which leaves the
    /// current page in place.
    /// </summary>
    public static readonly DependencyProperty BindableSourceProperty =
      DependencyProperty.RegisterAttached("BindableSource", typeof(Uri), typeof(Info),
        new UIPropertyMetadata(null, BindableSourcePropertyChanged));

    public static Uri GetBindableSource(DependencyObject obj) {
      return (Uri)obj.GetValue(BindableSourceProperty);
    }

    public static void SetBindableSource(DependencyObject obj, Uri value) {
      s_logger.Debug("I: SetBindableSource: ");
      obj.SetValue(BindableSourceProperty, value);
    }

    public static void BindableSourcePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
      var browser = o as WebBrowser;
      if (browser != null && e.NewValue != null) {
        s_logger.Debug("I: BindableSourcePropertyChanged: " + e.NewValue);
        // Removing the handler before adding it keeps exactly one Navigated subscription, however
        // many times the address changes.
        browser.Navigated -= BrowserOnNavigated;
        browser.Navigated += BrowserOnNavigated;
        browser.Source = e.NewValue as Uri;
      }
    }

    // Whether the last failed fill has already reloaded the page.
    private static bool s_reloaded;

    static void BrowserOnNavigated(object sender, NavigationEventArgs navigationEventArgs) {
      s_logger.Debug("I: BrowserOnNavigated: begin");
      try {
        var browser = sender as WebBrowser;
        if (browser == null) {
          s_logger.Debug("I: BrowserOnNavigated: browser == null");
          return;
        }
        var viewModelManager = Catel.IoC.ServiceLocator.Default.ResolveType<IViewModelManager>();
        s_logger.Debug("I: BrowserOnNavigated: ResolveType");
        var model = viewModelManager.GetFirstOrDefaultInstance<InfoViewModel>();

        s_logger.Debug("I: BrowserOnNavigated: GetFirstOrDefaultInstance");

        var doc = (HTMLDocument)browser.Document;
        s_logger.Debug("I: BrowserOnNavigated: doc");
        var category = doc.getElementById("Category");
        s_logger.Debug("I: BrowserOnNavigated: category");
        var nameAndBirthday = doc.getElementById("NameAndBirthday");
        s_logger.Debug("I: BrowserOnNavigated: nameAndBirthday");
        var html = category.innerHTML;
        s_logger.Debug("I: BrowserOnNavigated: innerHtml");
        // The element's own markup is used as the format string, and its {0} placeholder receives
        // the category.
        category.innerHTML = string.Format(html, model.StudentCategory);
        s_logger.Debug("I: BrowserOnNavigated: category.innerHTML");
        html = nameAndBirthday.innerHTML;
        s_logger.Debug("I: BrowserOnNavigated:nameAndBirthday.innerHTML");
        // Here {0} takes the name and {1} the birthday, written as a short date in the current
        // culture.
        nameAndBirthday.innerHTML = string.Format(html, model.StudentName, model.StudentBirthday.ToShortDateString());
        // A success clears the flag, so the next failure again gets one reload.
        s_reloaded = false;
      } catch (Exception e) {
        // A failure, such as no view model yet, reloads the current url once. That raises
        // Navigated again and retries the fill; a page that fails again (a missing element or
        // stray braces) is left as it is.
        s_logger.Error(e, "BrowserOnNavigated:");
        // Trace: a first failure turns false into true and reloads, and if that reload fails too,
        // true turns back into false and the handler returns.
        s_reloaded = !s_reloaded;
        if (!s_reloaded) return;
        var browser = sender as WebBrowser;
        var doc = (HTMLDocument)browser.Document;
        browser.Source = new Uri(doc.url, UriKind.Absolute);
      }

      s_logger.Debug("I: BrowserOnNavigated: end");
    }

    private void UIElement_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      // Show or Hide is queued on the dispatcher rather than run inside the visibility change
      // notification.
      System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(() => {
        if ((bool)e.NewValue) {
          _windowOnTop.Show();
        }
        else {
          _windowOnTop.Hide();
        }
      });
    }
  }
}
