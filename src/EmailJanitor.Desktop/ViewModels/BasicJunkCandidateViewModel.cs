/*
 * Wraps one junk candidate for display, passing its fields through and adding a formatted date, a
 * category label and a duplicate badge. IsSelected invokes the owner's callback, and
 * IsLikelyDuplicate is set from outside.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class BasicJunkCandidateViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    private bool _isLikelyDuplicate;
    /// <summary>
    /// Starts true, so a new candidate is selected without the callback ever running.
    /// </summary>
    private bool _isSelected = true;

    public BasicJunkCandidateViewModel(
        BasicJunkCandidate candidate,
        Action selectionChanged)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        _selectionChanged = selectionChanged ?? throw new ArgumentNullException(nameof(selectionChanged));
    }

    public BasicJunkCandidate Candidate { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                // Runs only when SetProperty reports a real change, so assigning the current value
                // again does not notify the owner.
                _selectionChanged();
            }
        }
    }

    public string SenderName => Candidate.SenderName;

    public string SenderAddress => Candidate.SenderAddress;

    public string Subject => Candidate.Subject;

    public DateTimeOffset? ReceivedAt => Candidate.ReceivedAt;

    /// <summary>
    /// A null date shows placeholder text; otherwise the local date is shown as abbreviated month,
    /// day and four-digit year.
    /// </summary>
    public string ReceivedDisplay => Candidate.ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy") ?? "Date unavailable";

    public bool IsLikelyDuplicate
    {
        get => _isLikelyDuplicate;
        set
        {
            if (SetProperty(ref _isLikelyDuplicate, value))
            {
                // DuplicateBadge is computed, so bindings refresh it only through this extra
                // notice.
                OnPropertyChanged(nameof(DuplicateBadge));
            }
        }
    }

    public string DuplicateBadge => IsLikelyDuplicate
        ? "Possible duplicate"
        : string.Empty;

    /// <summary>
    /// Any category not listed falls back to the generic Junk label.
    /// </summary>
    public string CategoryDisplay => Candidate.Category switch
    {
        BasicJunkCategory.Advertising => "Advertising / Promotions",
        BasicJunkCategory.Newsletter => "Newsletter",
        BasicJunkCategory.SocialNotification => "Social notification",
        BasicJunkCategory.MarketingBulk => "Marketing / Bulk",
        _ => "Junk"
    };
}
