using System.Net.Sockets;
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace EmailJanitor.Imap;

/// <summary>
/// Pro Organization on IMAP. Works on whatever session the connection holds when an operation
/// starts, one operation at a time, and reports IMAP, network and time-out failures as
/// <see cref="OrganizationException"/>.
/// </summary>
public sealed partial class ImapOrganizationService : IOrganizationService, IOrganizationSupplementalService
{
    private readonly ImapEmailConnection _connection;

    /// <summary>
    /// The reason the last Inbox scan gave each Inbox message, for the account and Inbox
    /// UIDVALIDITY it ran on; the Inbox remainder after a move reuses it.
    /// </summary>
    private (string AccountId, uint UidValidity, Dictionary<uint, OrganizationInboxRemainderReason> Reasons)? _inboxScanReasons;

    public ImapOrganizationService(ImapEmailConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
    }

    /// <summary>
    /// The live client and the verified account of the session an operation runs on.
    /// </summary>
    internal sealed record ImapSession(ImapClient Client, ConnectedAccountContext Account);

    /// <summary>
    /// Runs one operation on the current session while holding the connection's gate. With no
    /// verified session it fails as Disconnected, with a dropped one as NetworkFailure. A
    /// cancellation through the token stays an OperationCanceledException; every other failure
    /// leaves as an OrganizationException (see <see cref="ToOrganizationException"/>).
    /// </summary>
    internal async Task<T> RunOnSessionAsync<T>(
        Func<ImapSession, Task<T>> operation,
        CancellationToken cancellationToken,
        OrganizationFailureKind commandFailure = OrganizationFailureKind.ProviderError)
    {
        try
        {
            return await _connection.OnSessionAsync(
                (client, account) => operation(new ImapSession(client, account)),
                dropped => new OrganizationException(dropped ? OrganizationFailureKind.NetworkFailure : OrganizationFailureKind.Disconnected),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is not OrganizationException &&
            !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            throw ToOrganizationException(exception, commandFailure);
        }
    }

    /// <summary>
    /// The failure kind of an exception from MailKit or the network. A server's NO or BAD answer
    /// becomes <paramref name="commandFailure"/>.
    /// </summary>
    internal static OrganizationException ToOrganizationException(
        Exception exception,
        OrganizationFailureKind commandFailure = OrganizationFailureKind.ProviderError)
    {
        var kind = exception switch
        {
            OrganizationException organization => organization.FailureKind,
            OperationCanceledException => OrganizationFailureKind.ProviderTimeOut,
            _ when ImapEmailConnection.IsTimeout(exception) => OrganizationFailureKind.ProviderTimeOut,
            ImapProtocolException => OrganizationFailureKind.ProtocolFailure,
            ServiceNotConnectedException or SocketException or IOException => OrganizationFailureKind.NetworkFailure,
            ServiceNotAuthenticatedException or AuthenticationException => OrganizationFailureKind.Authentication,
            FolderNotFoundException or FolderNotOpenException => OrganizationFailureKind.FolderUnavailable,
            ImapCommandException => commandFailure,
            NotSupportedException => OrganizationFailureKind.UnsupportedServer,
            _ => OrganizationFailureKind.UnexpectedError,
        };
        return exception as OrganizationException ?? new OrganizationException(kind, exception);
    }

    /// <summary>
    /// The special-use folder (Sent, Trash, Junk, ...) by its SPECIAL-USE or XLIST mark; null when
    /// the server marks none.
    /// </summary>
    internal static IMailFolder? FindSpecialFolder(ImapClient client, SpecialFolder kind) =>
        (client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0 ? client.GetFolder(kind) : null;

    /// <summary>
    /// The Inbox, or a folder the server marks special-use (by its attributes or as one of the
    /// special folders).
    /// </summary>
    private static bool IsProtectedFolder(ImapClient client, IMailFolder folder) =>
        (folder.Attributes & (FolderAttributes.All | FolderAttributes.Archive | FolderAttributes.Drafts | FolderAttributes.Flagged
            | FolderAttributes.Important | FolderAttributes.Inbox | FolderAttributes.Junk | FolderAttributes.Sent | FolderAttributes.Trash)) != 0
        || IsInbox(client, folder)
        || new[] { SpecialFolder.All, SpecialFolder.Archive, SpecialFolder.Drafts, SpecialFolder.Flagged, SpecialFolder.Important, SpecialFolder.Junk, SpecialFolder.Sent, SpecialFolder.Trash }
            .Any(kind => FindSpecialFolder(client, kind)?.FullName == folder.FullName);

    /// <summary>
    /// Every folder of the account's personal namespace, subfolders included.
    /// </summary>
    internal static async Task<IList<IMailFolder>> ListFoldersAsync(ImapClient client, CancellationToken cancellationToken) =>
        await client.GetFoldersAsync(client.PersonalNamespaces[0], false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Opens the folder with EXAMINE, so nothing read through it changes a flag, and returns its
    /// UIDVALIDITY.
    /// </summary>
    internal static async Task<uint> OpenReadOnlyAsync(IMailFolder folder, CancellationToken cancellationToken)
    {
        await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        return folder.UidValidity;
    }
}
