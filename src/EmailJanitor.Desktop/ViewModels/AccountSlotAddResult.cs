namespace EmailJanitor.Desktop.ViewModels;
/// <summary>
/// Result of attempting to add one or more saved account slots. Reports how many slots were added and how many input entries were invalid.
/// </summary>
public sealed record AccountSlotAddResult(int Added, int Invalid);
/// <summary>
/// A saved account slot: its email address and whether it is active.
/// </summary>
public sealed record SavedAccountSlotInfo(string EmailAddress, bool IsActive);
