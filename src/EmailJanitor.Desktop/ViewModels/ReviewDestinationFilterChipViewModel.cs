namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// One destination tab above the organization review; a null destination is the "All" tab.
/// </summary>
public sealed class ReviewDestinationFilterChipViewModel
{
    public ReviewDestinationFilterChipViewModel(string? destination, string label, int count, bool isSelected)
    {
        Destination = destination;
        Label = label ?? string.Empty;
        Count = count;
        IsSelected = isSelected;
    }

    public string? Destination { get; }

    public string Label { get; }

    public int Count { get; }

    public bool IsSelected { get; }
}
