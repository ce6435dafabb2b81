/*
 * Page view model that adds nothing to its base class.
 */
namespace NetExamClient.ViewModels {
    internal class UserApproveViewModel : PageViewModel {
        public UserApproveViewModel(MainWindowViewModel mainWindowViewModel)
            : base(mainWindowViewModel) {
        }
    }
}
