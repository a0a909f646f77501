using GalaSoft.MvvmLight.Command;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// Navigation options handed to the workspace selection page.
    /// </summary>
    public class WorkspaceSelectionPageParams
    {
        /// <summary>
        /// Whether to attempt silent login on load.
        /// </summary>
        public bool AttemptSilentLoginOnLoad { get; set; } = true;
    }
}
