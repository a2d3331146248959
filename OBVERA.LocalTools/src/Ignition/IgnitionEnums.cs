namespace OBVERA.LocalTools.Ignition;

/// <summary>How a local song was tied to a catalog entry; the name is stored on the song.</summary>
public enum CatalogMatchMethod
{
    /// <summary>No entry cleared the threshold.</summary>
    None,

    /// <summary>The song already carried the entry's Ignition id.</summary>
    Id,

    /// <summary>Cleaned artist and title are equal.</summary>
    Exact,

    /// <summary>Edit-distance similarity at or above the threshold.</summary>
    Fuzzy
}

/// <summary>Where an update in the Library view was found.</summary>
public enum UpdateSource
{
    /// <summary>Matching the library against the catalog mirror.</summary>
    Catalog,

    /// <summary>The account's collection feed, used when there is no mirror.</summary>
    Collection
}

/// <summary>What a pane poll came back with, classified from the HTTP status.</summary>
internal enum PaneStatus
{
    /// <summary>2xx with a body.</summary>
    Ready,

    /// <summary>401: no one is signed in, or the token was refused.</summary>
    SignedOut,

    /// <summary>403: the token lacks the scope, so a new sign-in is needed.</summary>
    NeedsSignIn,

    /// <summary>404: the service doesn't offer this pane.</summary>
    Unavailable,

    /// <summary>Any other status, or no answer at all.</summary>
    Failed
}

/// <summary>What became of a sign-in redirect handed to the app.</summary>
public enum CallbackVerdict
{
    /// <summary>A callback for a live attempt; its token or code was taken.</summary>
    Accepted,

    /// <summary>Not an auth callback address at all.</summary>
    NotACallback,

    /// <summary>A callback that carries no state, so no attempt asked for it.</summary>
    Unsolicited,

    /// <summary>A state that matches no live attempt (expired, used, or foreign).</summary>
    UnknownState
}

/// <summary>How a sign-in with a code ended.</summary>
internal enum DeviceSignInResult
{
    /// <summary>The code was approved and the token is stored.</summary>
    Success,

    /// <summary>The sign-in was cancelled on the CalbeTor page.</summary>
    Denied,

    /// <summary>The code ran out before anyone approved it.</summary>
    Expired,

    /// <summary>Ignition went away or answered something unexpected.</summary>
    Failed
}

/// <summary>How a diagnostics upload ended, classified from the HTTP status.</summary>
internal enum DiagnosticsUploadOutcome
{
    /// <summary>2xx: the bundle was taken.</summary>
    Sent,

    /// <summary>404/405: the endpoint isn't switched on.</summary>
    SendingDisabled,

    /// <summary>401: the login wasn't accepted.</summary>
    NotAuthorised,

    /// <summary>403 naming required scopes: the login predates the scope and must be renewed.</summary>
    LoginOutdated,

    /// <summary>403 without scopes: the account may not send bundles.</summary>
    AccountBlocked,

    /// <summary>413.</summary>
    TooLarge,

    /// <summary>422: the server refused the bundle's fields.</summary>
    Rejected,

    /// <summary>429.</summary>
    RateLimited,

    /// <summary>Any other status, or no answer at all.</summary>
    Failed
}
