using System.Threading.Tasks;

namespace OBVERA.Core.Interfaces.Ui
{
    /// <summary>
    /// Implemented by single-page windows that need an async confirmation before closing
    /// (e.g. unsaved-changes prompt). Return true to allow closing, false to cancel.
    /// </summary>
    public interface ICloseableWindow
    {
        /// <summary>
        /// Async so the prompt can await user input; close only goes ahead when true is returned.
        /// </summary>
        Task<bool> OnWindowClosingAsync();
    }
}
