/*
 * Holds one instance of each page view model and picks the current page from Mode, mapping each
 * mode to a fixed page and any other value to the default page. Mode has a private setter, so only
 * code inside this class can switch pages. CurrentPage is bindable and changes only through
 * OnModeChanged.
 */
using Forward.NetExam.Common;
using Forward.Toolkit.Extensions;
using Forward.Toolkit.MVVM;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    internal class MainWindowViewModel : ViewModelBase
    {
        private MainWindowMode _mode;
        private PageViewModel _currentPage;

        readonly TestResultViewModel _testResultViewModel;
        readonly DefaultPageViewModel _defaultPageViewModel;
        readonly TestViewModel _testViewModel;
        readonly TestInfoViewModel _testInfoViewModel;
        readonly UserApproveViewModel _userApproveViewModel;

        public MainWindowViewModel()
        {
            // All pages are built before the OnModeChanged call below, which reads them; otherwise
            // CurrentPage would be set to null.
            _testResultViewModel = new TestResultViewModel(this);
            _defaultPageViewModel = new DefaultPageViewModel(this);
            _testViewModel = new TestViewModel(this);
            _testInfoViewModel = new TestInfoViewModel(this);
            _userApproveViewModel = new UserApproveViewModel(this);
            // The initial mode raises no change, so its page is set here.
            OnModeChanged();
        }

        public MainWindowMode Mode
        {
            get { return _mode; }
            private set
            {
                // OnModeChanged is passed as the change callback, so CurrentPage follows each
                // change of Mode.
                UpdateProperty(() => Mode, ref _mode, value, OnModeChanged);
            }
        }

        public PageViewModel CurrentPage
        {
            get { return _currentPage; }
            private set { UpdateProperty(()=>CurrentPage, ref _currentPage, value); }
        }

        public TestResultViewModel TestResultViewModel
        {
            get { return _testResultViewModel; }
        }

        public DefaultPageViewModel DefaultPageViewModel
        {
            get { return _defaultPageViewModel; }
        }

        public TestViewModel TestViewModel
        {
            get { return _testViewModel; }
        }

        public TestInfoViewModel TestInfoViewModel
        {
            get { return _testInfoViewModel; }
        }

        public UserApproveViewModel UserApproveViewModel
        {
            get { return _userApproveViewModel; }
        }

        /// <summary>
        /// For example, AfterTest selects TestResultViewModel, and any value without its own case
        /// falls to DefaultPageViewModel.
        /// </summary>
        private void OnModeChanged() 
        {
            switch (this.Mode)
            {
                case MainWindowMode.UserApprove:
                    CurrentPage = this.UserApproveViewModel;
                    break;
                case MainWindowMode.BeforeTest:
                    CurrentPage = this.TestInfoViewModel;
                    break;
                case MainWindowMode.Test:
                    CurrentPage = this.TestViewModel;
                    break;
                case MainWindowMode.AfterTest:
                    CurrentPage = this.TestResultViewModel;
                    break;
                default:
                    CurrentPage = this.DefaultPageViewModel;
                    break;
            }
        }
    }
}
