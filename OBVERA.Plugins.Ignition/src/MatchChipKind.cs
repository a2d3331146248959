namespace OBVERA.Plugins.Ignition;

/// <summary>How a row's library song was paired with its Ignition CDLC, as its chip shows it.</summary>
internal enum MatchChipKind
{
    None,
    Id,
    Exact,
    Fuzzy,
}
