namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Whether the review's "more details" section is expanded; kept for the life of the process only.
/// </summary>
public static class ReviewDetailsSessionPreference
{
    public static bool IsExpanded { get; set; }
}
