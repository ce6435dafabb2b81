/*
 * Window whose data context is the first existing info view model, looked up once when the window
 * is constructed.
 */
using System.Windows;
using Catel.IoC;
using Catel.MVVM;
using NetExamClient.ViewModels;

namespace NetExamClient.Views {
  /// <summary>
  /// Interaction logic for WindowOnTop.xaml
  /// </summary>
  public partial class WindowOnTop : Window {
    public WindowOnTop() {
      this.InitializeComponent();
      var infoViewModel = Catel.IoC.ServiceLocator.Default.ResolveType<IViewModelManager>().GetFirstOrDefaultInstance<InfoViewModel>();
      DataContext = infoViewModel;
    }
  }
}
