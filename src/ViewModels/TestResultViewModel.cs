/*
 * Page view model that adds nothing to its base class.
 */
namespace NetExamClient.ViewModels {
    internal class TestResultViewModel : PageViewModel {
        public TestResultViewModel(MainWindowViewModel mainWindowViewModel)
            : base(mainWindowViewModel) {
        }
    }
}
