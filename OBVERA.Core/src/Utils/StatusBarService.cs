/*
 * Holds the status bar's main and additional messages and their visibility flags for views to bind
 * to. Every setter raises a property change notification, even when the new value equals the old
 * one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core.Utils;

public class StatusBarService : ObservableObject
{
    private string _mainMsg = string.Empty;
    private string _additionalMsg = string.Empty;
    private bool _mainMsgVisible;
    private bool _additionalMsgVisible;

    public string MainMsg
    {
        get => _mainMsg;
        set { _mainMsg = value; OnPropertyChanged(nameof(MainMsg)); }
    }

    public string AdditionalMsg
    {
        get => _additionalMsg;
        set { _additionalMsg = value; OnPropertyChanged(nameof(AdditionalMsg)); }
    }

    public bool MainMsgVisible
    {
        get => _mainMsgVisible;
        set { _mainMsgVisible = value; OnPropertyChanged(nameof(MainMsgVisible)); }
    }

    public bool AdditionalMsgVisible
    {
        get => _additionalMsgVisible;
        set { _additionalMsgVisible = value; OnPropertyChanged(nameof(AdditionalMsgVisible)); }
    }
}
