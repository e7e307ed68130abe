namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// One mailbox tab above the organization review; a null account id is the "All" tab.
/// </summary>
public sealed class ReviewAccountFilterChipViewModel
{
    public ReviewAccountFilterChipViewModel(string? accountId, string displayName, int count, bool isSelected)
    {
        AccountId = accountId;
        DisplayName = displayName ?? string.Empty;
        Count = count;
        IsSelected = isSelected;
    }

    public string? AccountId { get; }

    public string DisplayName { get; }

    public int Count { get; }

    public bool IsSelected { get; }
}
