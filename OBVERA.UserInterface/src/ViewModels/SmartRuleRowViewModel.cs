/*
 * Holds one editable smart-list rule row: a field choice, an operator choice and the value inputs
 * that field uses, and converts it to and from a SmartRule. Changing the field swaps the operator
 * list, resets the operator, fills per-field defaults and refreshes the Show* flags that pick
 * which inputs appear. Each edit is reported to the owning dialog through RuleChanged. From must
 * set FieldIndex before the other values because the field change handler overwrites them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OBVERA.Core.Utils;

namespace OBVERA.UserInterface.ViewModels;

public partial class SmartRuleRowViewModel : ObservableObject {
    [ObservableProperty] private string? joinText = "Where";
    [ObservableProperty] private int fieldIndex = 2;            // default: Mastery
    [ObservableProperty] private string[] operators = { "between" };
    [ObservableProperty] private int operatorIndex = 0;
    [ObservableProperty] private int partIndex = 0;
    [ObservableProperty] private int familyIndex = 0;
    [ObservableProperty] private int tuningIndex = 0;
    /// <summary>
    /// Mastery bounds in percent; ToRule reads null as 0 and 100 and puts them in order.
    /// </summary>
    [ObservableProperty] private decimal? minPercent = 40;
    [ObservableProperty] private decimal? maxPercent = 65;
    [ObservableProperty] private decimal? days = 14;
    [ObservableProperty] private decimal? count = 10;
    [ObservableProperty] private string? tag;

    /// <summary>
    /// The order matches the FieldIndex values From assigns, from 0 for an ArrangementIsRule to 6
    /// for a TagIsRule.
    /// </summary>
    public static string[] FieldNames { get; } =
        { "Arrangement", "Tuning family", "Mastery", "Last played", "Plays", "Rating", "Tag" };
    public static string[] PartNames { get; } = { "Lead", "Rhythm", "Bass" };
    public static TuningFamily[] Families { get; } =
        { TuningFamily.Standard, TuningFamily.Drop, TuningFamily.Alternate, TuningFamily.Custom };
    public static string[] FamilyNames { get; } =
        Families.Select(TuningCategory.FamilyDisplayName).ToArray();
    /// <summary>
    /// Built from SmartListRules.CommonTunings in the same order, so one TuningIndex picks both the
    /// label and the tuning.
    /// </summary>
    public static string[] TuningNames { get; } =
        SmartListRules.CommonTunings.Select(static t => t.Name + " without retuning").ToArray();

    /// <summary>
    /// Null when built with the parameterless constructor, so every owner call is skipped and
    /// TagNames is an empty list.
    /// </summary>
    private readonly SmartListDialogViewModel? _owner;

    public SmartRuleRowViewModel() {
    }

    public SmartRuleRowViewModel(SmartListDialogViewModel owner) {
        _owner = owner;
    }

    /// <summary>
    /// The index is clamped into 0..6, so -1 for no selection is read as 0 and 9 as 6.
    /// </summary>
    public SmartRuleField Field => (SmartRuleField)Math.Clamp(FieldIndex, 0, FieldNames.Length - 1);
    public bool ShowPart => Field == SmartRuleField.Arrangement;
    /// <summary>
    /// OperatorIndex &lt;= 0 also covers -1 (no selection), matching ToRule, which treats a
    /// negative operator as 0.
    /// </summary>
    public bool ShowFamily => Field == SmartRuleField.TuningFamily && OperatorIndex <= 0;
    public bool ShowTuning => Field == SmartRuleField.TuningFamily && OperatorIndex == 1;
    public bool ShowMastery => Field == SmartRuleField.Mastery;
    public bool ShowDays => Field == SmartRuleField.LastPlayed;
    public bool ShowCount => Field is SmartRuleField.Plays or SmartRuleField.Rating;
    public bool ShowTag => Field == SmartRuleField.Tag;
    public List<string> TagNames => _owner?.TagNames ?? new List<string>();

    /// <summary>
    /// The Show* flags and TagNames are computed, so bindings refresh only when these notifications
    /// are raised.
    /// </summary>
    private void NotifyShape() {
        OnPropertyChanged(nameof(ShowPart));
        OnPropertyChanged(nameof(ShowFamily));
        OnPropertyChanged(nameof(ShowTuning));
        OnPropertyChanged(nameof(ShowMastery));
        OnPropertyChanged(nameof(ShowDays));
        OnPropertyChanged(nameof(ShowCount));
        OnPropertyChanged(nameof(ShowTag));
        OnPropertyChanged(nameof(TagNames));
    }

    partial void OnFieldIndexChanged(int value) {
        Operators = Field switch {
            SmartRuleField.TuningFamily => new[] { "is", "plays from" },
            SmartRuleField.Mastery => new[] { "between" },
            SmartRuleField.LastPlayed => new[] { "more than", "less than" },
            SmartRuleField.Plays or SmartRuleField.Rating => new[] { "at least" },
            _ => new[] { "is" }
        };
        // The old index may not fit the new list; 0 is a valid operator for every field.
        OperatorIndex = 0;
        // Sensible defaults per field
        if (Field == SmartRuleField.Rating && (Count is null || Count > 5)) Count = 4;
        // Only an empty tag is filled; with no tag names it stays null and ToRule returns no rule.
        if (Field == SmartRuleField.Tag && Tag is null)
            Tag = TagNames.FirstOrDefault();
        NotifyShape();
        _owner?.RuleChanged();
    }

    partial void OnOperatorIndexChanged(int value) {
        NotifyShape();
        _owner?.RuleChanged();
    }

    partial void OnPartIndexChanged(int value) => _owner?.RuleChanged();
    partial void OnFamilyIndexChanged(int value) => _owner?.RuleChanged();
    partial void OnTuningIndexChanged(int value) => _owner?.RuleChanged();
    partial void OnMinPercentChanged(decimal? value) => _owner?.RuleChanged();
    partial void OnMaxPercentChanged(decimal? value) => _owner?.RuleChanged();
    partial void OnDaysChanged(decimal? value) => _owner?.RuleChanged();
    partial void OnCountChanged(decimal? value) => _owner?.RuleChanged();
    partial void OnTagChanged(string? value) => _owner?.RuleChanged();

    [RelayCommand]
    private void Remove() => _owner?.RemoveRule(this);

    /// <summary>Build the engine SmartRule for this row.</summary>
    public SmartRule? ToRule() {
        int op = Math.Max(OperatorIndex, 0);
        switch (Field) {
            case SmartRuleField.Arrangement:
                // PartIndex is clamped into 0..2, the three PartNames entries.
                return new ArrangementIsRule((ArrangementPart)Math.Clamp(PartIndex, 0, 2));
            case SmartRuleField.TuningFamily:
                return op == 1
                    ? TuningRule()
                    : new TuningFamilyRule(Families[Math.Clamp(FamilyIndex, 0, Families.Length - 1)]);
            case SmartRuleField.Mastery:
                // Reversed bounds are swapped, so a minimum of 65 and a maximum of 40 become
                // 40..65.
                double lo = (double)(MinPercent ?? 0), hi = (double)(MaxPercent ?? 100);
                return new MasteryBetweenRule(Math.Min(lo, hi), Math.Max(lo, hi));
            case SmartRuleField.LastPlayed:
                // Operator 0 is "more than"; Days is truncated, so 14.9 gives 14.
                return new LastPlayedRule(MoreThan: op == 0, Days: (int)(Days ?? 0));
            case SmartRuleField.Plays:
                return new PlaysAtLeastRule((int)(Count ?? 0));
            case SmartRuleField.Rating:
                return new RatingAtLeastRule((int)(Count ?? 0));
            case SmartRuleField.Tag:
                // A blank or whitespace tag yields null, as does any field without a case here.
                return string.IsNullOrWhiteSpace(Tag) ? null : new TagIsRule(Tag);
        }
        return null;
    }

    private PlaysFromRule TuningRule() {
        // The index is clamped to the list, so an out-of-range TuningIndex still picks a tuning.
        var t = SmartListRules.CommonTunings[Math.Clamp(TuningIndex, 0, SmartListRules.CommonTunings.Count - 1)];
        return new PlaysFromRule(t.Name, t.Offsets);
    }

    /// <summary>Rebuild a row (for editing) from an existing rule.</summary>
    public static SmartRuleRowViewModel From(SmartRule rule, SmartListDialogViewModel owner) {
        // The row is built with the owner, so each assignment below also calls RuleChanged.
        var row = new SmartRuleRowViewModel(owner);
        switch (rule) {
            case ArrangementIsRule a:
                // FieldIndex is set first because its change handler resets OperatorIndex and may
                // replace Count and Tag; values set after it are kept.
                row.FieldIndex = 0; row.PartIndex = (int)a.Part; break;
            case TuningFamilyRule f:
                // An unknown family gives -1 from IndexOf, which falls back to index 0.
                row.FieldIndex = 1; row.FamilyIndex = Math.Max(0, Array.IndexOf(Families, f.Family)); break;
            case PlaysFromRule p:
                row.FieldIndex = 1; row.OperatorIndex = 1;
                // An unmatched tuning name also falls back to the first common tuning; the rule's
                // Offsets are not kept.
                row.TuningIndex = Math.Max(0, SmartListRules.CommonTunings.ToList()
                    .FindIndex(t => t.Name == p.TuningName)); break;
            case MasteryBetweenRule m:
                row.FieldIndex = 2; row.MinPercent = (decimal)m.MinPercent; row.MaxPercent = (decimal)m.MaxPercent; break;
            case LastPlayedRule lp:
                row.FieldIndex = 3; row.OperatorIndex = lp.MoreThan ? 0 : 1; row.Days = lp.Days; break;
            case PlaysAtLeastRule pa:
                row.FieldIndex = 4; row.Count = pa.Plays; break;
            case RatingAtLeastRule ra:
                // Setting FieldIndex to 5 may reset Count to 4, and the rule's Rating then
                // overwrites it.
                row.FieldIndex = 5; row.Count = ra.Rating; break;
            case TagIsRule tg:
                row.FieldIndex = 6; row.Tag = tg.Tag; break;
        }
        // A rule of any other type yields a row with its default values.
        return row;
    }
}
