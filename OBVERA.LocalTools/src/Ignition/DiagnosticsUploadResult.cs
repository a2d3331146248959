namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Outcome of a diagnostics upload attempt.
/// </summary>
internal sealed record DiagnosticsUploadResult(DiagnosticsUploadOutcome Outcome, int Status, string? Reference, string? Message);
