/*
 * Backs a dialog that previews tuning issues before they are fixed. Initialize stores the list and
 * builds a summary, and the select commands set or clear each issue's Selected flag. Confirm
 * passes only the selected issues to OnConfirm, while Cancel just calls OnCancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBVERA.LocalTools;
using OBVERA.LocalTools.PsarcTools;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.UserInterface.ViewModels;

public partial class TuningIssuePreviewDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private List<TuningIssue> _issues = [];

    [ObservableProperty]
    private string _summary = string.Empty;

    public Action<List<TuningIssue>>? OnConfirm { get; set; }
    public Action? OnCancel { get; set; }

    public void Initialize(List<TuningIssue> issues)
    {
        Issues = issues;

        // Issues of type ErBassNotBonusRhythm count as arrangement flag issues and every other
        // type as a tuning issue; e.g. three issues with one of that type give "2 tuning issue(s)
        // and 1 arrangement flag issue(s)".
        var tuningCount = issues.Count(i => i.IssueType != TuningIssueType.ErBassNotBonusRhythm);
        var bonusCount = issues.Count(i => i.IssueType == TuningIssueType.ErBassNotBonusRhythm);

        var parts = new List<string>();
        if (tuningCount > 0) parts.Add($"{tuningCount} tuning issue(s)");
        if (bonusCount > 0) parts.Add($"{bonusCount} arrangement flag issue(s)");

        // Songs are counted by distinct file path, so two issues in the same file count as one
        // song.
        var songCount = issues.Select(i => i.Song.FilePath).Distinct().Count();
        Summary = $"Found {string.Join(" and ", parts)} across {songCount} song(s). " +
                  "Deselect any you don't want to fix, then click Apply.";
    }

    [RelayCommand]
    public void Confirm()
    {
        var selected = Issues.Where(i => i.Selected).ToList();
        OnConfirm?.Invoke(selected);
    }

    [RelayCommand]
    public void Cancel()
    {
        OnCancel?.Invoke();
    }

    [RelayCommand]
    public void SelectAll()
    {
        foreach (var issue in Issues)
            issue.Selected = true;

        // The generated setter ignores an assignment of the same reference, so swapping in an
        // empty list and then back raises change notifications that make the view re-read every
        // Selected flag.
        var temp = Issues;
        Issues = new List<TuningIssue>();
        Issues = temp;
    }

    [RelayCommand]
    public void DeselectAll()
    {
        foreach (var issue in Issues)
            issue.Selected = false;

        var temp = Issues;
        Issues = new List<TuningIssue>();
        Issues = temp;
    }
}
