/*
 * Display states for an Ignition pane, numbered zero to five.
 */
namespace RalvoVo.ViewModels.Common;

internal enum IgnitionPaneState
{
    Loading = 0,
    Ready = 1,
    SignedOut = 2,
    NeedsSignIn = 3,
    Unavailable = 4,
    Failed = 5,
}
