/*
 * Page view model that adds nothing to its base class.
 */
namespace NetExamClient.ViewModels {
    internal class TestInfoViewModel : PageViewModel {
        public TestInfoViewModel(MainWindowViewModel mainWindowViewModel)
            : base(mainWindowViewModel) {
        }
    }
}
