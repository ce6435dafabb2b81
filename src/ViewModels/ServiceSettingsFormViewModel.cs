using Catel.Data;
using Catel.MVVM;
using NetExamClient.Services;
using NetExamClient.Windows;

namespace NetExamClient.ViewModels
{
    /// <summary>
    /// ServiceSettingsForm view model.
    /// </summary>
    public class ServiceSettingsFormViewModel : ViewModelBase
    {
        #region Constructor & destructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceSettingsFormViewModel"/> class.
        /// </summary>
        public ServiceSettingsFormViewModel()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the title of the view model.
        /// </summary>
        /// <value>The title.</value>
        public override string Title { get { return "ServiceSettingsForm view model."; } }
        #endregion

        #region Methods
        #endregion

        #region Commands
        #endregion
    }
}
