namespace EmailJanitor.Abstractions;

/// <summary>
/// The built-in Pro destination folders. Stored as numbers in local rule files, so members keep
/// their values.
/// </summary>
public enum ProFolder
{
    Bills = 0,
    Receipts = 1,
    Subscriptions = 2,
    Updates = 3,
    Spam = 4
}

/// <summary>
/// Display names of the built-in destinations; the same name is the destination key in run
/// statistics and the folder name on the server.
/// </summary>
public static class ProFolderNames
{
    public static string GetDisplayName(ProFolder folder) => folder switch
    {
        ProFolder.Bills => "Bills",
        ProFolder.Receipts => "Receipts",
        ProFolder.Subscriptions => "Subscriptions",
        ProFolder.Updates => "Updates",
        ProFolder.Spam => "Spam",
        _ => throw new ArgumentOutOfRangeException(nameof(folder), folder, "Unknown Pro folder.")
    };
}
