using System.Threading;
using System.Threading.Tasks;
using OBVERA.UserInterface.Models;

namespace OBVERA.UserInterface.Services;

/// <summary>
/// Sign-in + favorite-toggle surface against songignition.com.
/// </summary>
public interface ISongIgnitionActions
{
    /// <summary>True once a session was successfully resolved.</summary>
    bool IsSignedIn { get; }

    /// <summary>The signed-in user's saved + loved favorite song ids.</summary>
    Task<IgnitionFavoriteIds?> GetFavoriteIdsAsync(CancellationToken ct = default);

    /// <summary>Toggle the "saved" favorite on an arrangement. Returns the
    /// post-toggle state: true = now saved, false = now unsaved.</summary>
    Task<bool?> ToggleSaveAsync(int ignitionId, CancellationToken ct = default);

    /// <summary>Toggle the "loved" favorite on an arrangement. Returns the
    /// post-toggle state: true = now loved, false = now unloved.</summary>
    Task<bool?> ToggleLoveAsync(int ignitionId, CancellationToken ct = default);
}
