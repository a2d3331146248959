namespace OBVERA.LocalTools.Ignition
{
    /// <summary>A device-code offer: the codes to show the user, where to enter them, and how long and how often to poll.</summary>
    internal sealed record DeviceCodeOffer(
        string DeviceCode,
        string UserCode,
        string VerificationUri,
        string? VerificationUriComplete,
        TimeSpan ExpiresIn,
        TimeSpan Interval);
}
