/*
 * Holds a target scroll speed and forwards the dialog's apply, revert and cancel commands to
 * callbacks set by the owner; any callback left unset makes its command do nothing.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace OBVERA.UserInterface.ViewModels;

public partial class ScrollSpeedDialogViewModel : ViewModelBase
{
    [ObservableProperty] private decimal _targetSpeed = 1.3m;

    /// <summary>
    /// Plain properties without change notification, so set them before the view binds.
    /// </summary>
    public bool CanRevert { get; set; }
    public int EligibleCount { get; set; }
    public string CurrentSpeedLabel { get; set; }

    public Action<decimal>? OnApply { get; set; }
    public Action? OnRevert { get; set; }
    public Action? OnCancel { get; set; }

    /// <summary>
    /// Passes the current TargetSpeed to OnApply.
    /// </summary>
    [RelayCommand]
    public void Apply() => OnApply?.Invoke(TargetSpeed);

    [RelayCommand]
    public void Revert() => OnRevert?.Invoke();

    [RelayCommand]
    public void Cancel() => OnCancel?.Invoke();
}
