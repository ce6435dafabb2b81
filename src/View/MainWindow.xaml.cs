/*
 * Shows a view for each view model through a static cache of page instances. The window creates
 * its view model, fills the cache on Load, then raises all its properties again. Bindings that use
 * the converter then resolve the view type for a view model and get back the one cached control,
 * bound to that view model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Catel;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Catel.MVVM.Converters;
using NetExamClient.Json;
using NetExamClient.ViewModels;
using NetExamClient.Views;

namespace NetExamClient.View {
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window {
    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow() {
      this.InitializeComponent();
      this.DataContext = TypeFactory.Default.CreateInstance<MainWindowViewModel>();
    }
    private void MainWindow_OnLoaded(object sender, RoutedEventArgs e) {
      ViewModelToViewConverter.Cache[typeof (DefaultPage)] = new DefaultPage();
      ViewModelToViewConverter.Cache[typeof (Info)]        = new Info();
      ViewModelToViewConverter.Cache[typeof (QuestionsList)]        = new QuestionsList();
      ViewModelToViewConverter.Cache[typeof (Question)]        = new Question();
      var selectedDataModel = this.DataContext as MainWindowViewModel;
      if (selectedDataModel == null) {
        return;
      }
      // Bindings evaluated before the cache was filled got null from the converter, and raising
      // every property again makes them convert once more.
      selectedDataModel.RaiseAllPropertiesChanged();
    }
  }
  class ViewModelToViewConverter : ValueConverterBase {
    private static readonly IViewLocator _viewLocator;

    public static readonly IDictionary<Type, UserControl> Cache = new Dictionary<Type, UserControl>();

    static ViewModelToViewConverter() {
      _viewLocator = Catel.IoC.DependencyResolverExtensions.Resolve<IViewLocator>(IoCConfiguration.DefaultDependencyResolver);
    }

    protected override object Convert(object value, Type targetType, object parameter) {
      if (CatelEnvironment.IsInDesignMode || value == null) {
        return ConverterHelper.UnsetValue;
      }
      var view = _viewLocator.ResolveView(value.GetType());

      // Any view type that the window's Loaded handler did not put in the cache yields null, so
      // nothing is shown for it.
      if (!Cache.ContainsKey(view)) {
        return null;
      }
      var userControl = Cache[view];

      // One control is shared by every view model of its view type, so its data context is
      // replaced only when the bound value differs.
      if (userControl.DataContext == null || !userControl.DataContext.Equals(value)) {
        userControl.DataContext = value;
      }
      return userControl;
    }
  }
}
