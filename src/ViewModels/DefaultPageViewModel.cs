/*
 * Page view model for the default screen; adds nothing to PageViewModel.
 */
namespace NetExamClient.ViewModels
{
    internal class DefaultPageViewModel : PageViewModel
    {
        public DefaultPageViewModel(MainWindowViewModel mainWindowViewModel)
            : base(mainWindowViewModel)
        {
        }
    }
}
