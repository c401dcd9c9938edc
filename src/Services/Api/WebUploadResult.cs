/*
 * A plain data holder for an upload response whose three text fields may stay null.
 */
namespace CytaNor.Services.Api;

/// <summary>Web API'den dönen yükleme yanıtı.</summary>
public class WebUploadResult
{
    public string? Provider { get; set; }
    public string? UploadUrl { get; set; }
    public string? TempFileToken { get; set; }
    /// <summary>
    /// Stays 0 when never assigned.
    /// </summary>
    public double DurationSeconds { get; set; }
}
