using System.Collections.Generic;

namespace OBVERA.UserInterface.Models;

/// <summary>
/// Ids of the songs in the user's Saved and Loved lists.
/// </summary>
public sealed record IgnitionFavoriteIds(IReadOnlySet<int> Saved, IReadOnlySet<int> Loved);
