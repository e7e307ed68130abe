/*
 * Backs one destination card in a completed run. It holds the trimmed destination name and a
 * non-negative count. Its OpenCommand passes that trimmed name to the supplied callback and is
 * enabled only when drilldown is available.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationRunDestinationCardViewModel
{
    public OrganizationRunDestinationCardViewModel(
        string destination, int count, bool drilldownAvailable, Action<string> open)
    {
        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new ArgumentException("A destination name is required.", nameof(destination));
        }
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        Destination = destination.Trim();
        Count = count;
        IsDrilldownAvailable = drilldownAvailable;
        // Both lambdas read the stored properties, so the callback receives the trimmed name.
        OpenCommand = new RelayCommand(() => open(Destination), () => IsDrilldownAvailable);
    }

    public string Destination { get; }
    public int Count { get; }
    public bool IsDrilldownAvailable { get; }
    public RelayCommand OpenCommand { get; }
}
