using System.Threading.Tasks;

namespace OBVERA.Core.Interfaces.Ui
{
    /// <summary>
    /// Implemented by routed views (pages) to receive an asynchronous hook on activation — e.g.
    /// to start background work once the view is in the visual tree. The navigation host invokes
    /// <see cref="ActivateAsync"/> after a view has been resolved and made current.
    /// </summary>
    public interface IActivatable
    {
        /// <summary>
        /// Called only after the view is resolved and current, so work that needs the visual tree
        /// may start here.
        /// </summary>
        Task ActivateAsync();
    }
}
