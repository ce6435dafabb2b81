/*
 * Remembers the previously shown page view model. The default page is never kept: passing a
 * DefaultPageViewModel clears the stored value, so PrevCurrentPage then returns null.
 */
using Catel.MVVM;
using Forward.NetExam.Common;

namespace NetExamClient.Service
{
    public interface IPrevCurrentPageService
    {
        IViewModel PrevCurrentPage { get; }

        void SetPrevCurrentPage(IViewModel viewModel);
    }

    public class PrevCurrentPageService : IPrevCurrentPageService
    {
        IViewModel _prevCurrentPage;

        public IViewModel PrevCurrentPage
        {
            get { return _prevCurrentPage; }
        }

        public void SetPrevCurrentPage(IViewModel viewModel)
        {
            if (viewModel is ViewModels.DefaultPageViewModel)
            {
                _prevCurrentPage = null;
                return;
            }
            // Any other view model, null included, replaces the stored one.
            _prevCurrentPage = viewModel;
        }

    }
}
