/*
 * Base class for page view models. It holds the main window view model passed in at construction,
 * so each page can read the shared state and the other pages.
 */
using Forward.Toolkit.MVVM;

namespace NetExamClient.ViewModels
{
    internal abstract class PageViewModel : ViewModelBase
    {
        readonly MainWindowViewModel _context;
        protected PageViewModel(MainWindowViewModel context)
        {
            _context = context;
        }

        public MainWindowViewModel Context
        {
            get { return _context; }
        }
    }
}
