namespace JasmineLocalAPI.Services;

/// <summary>
/// Outcome of a sales pulse upload.
/// </summary>
public sealed record PulseUploadResult(
    bool Success,
    string? PulseId,
    DateTime GeneratedAtLocal,
    DateTime WorkingDate,
    string? PulseJson,
    string? Message);
