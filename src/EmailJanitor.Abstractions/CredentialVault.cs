namespace EmailJanitor.Abstractions;

/// <summary>
/// Saved sign-in details of the user's accounts, protected for the current user.
/// </summary>
public interface ICredentialVault
{
    /// <summary>
    /// Saves or replaces the credential of its address and marks it the last used one.
    /// </summary>
    Task SaveAsync(StoredCredential credential, CancellationToken cancellationToken);

    Task<StoredCredential?> LoadAsync(string emailAddress, CancellationToken cancellationToken);

    /// <summary>
    /// The credential saved or used last, or null when none is saved.
    /// </summary>
    Task<StoredCredential?> LoadLastAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Every saved credential, in a stable order.
    /// </summary>
    Task<IReadOnlyList<StoredCredential>> LoadAllAsync(CancellationToken cancellationToken);

    Task DeleteAsync(string emailAddress, CancellationToken cancellationToken);
}

/// <summary>
/// One saved account sign-in.
/// </summary>
public sealed record StoredCredential(
    string EmailAddress,
    string AppPassword,
    EmailAuthenticationMethod AuthenticationMethod,
    EmailOAuthProvider OAuthProvider);
