// Stand-in: version 1.0 offers app passwords only, and the OAuth sign-in service is not rebuilt.
// This provider reports every OAuth provider as not configured, so the app never offers OAuth.
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

/// <summary>
/// Reports every OAuth provider as not configured (a stand-in; 1.0 signs in with app passwords).
/// </summary>
public sealed class NotConfiguredOAuthTokenProvider : IEmailOAuthTokenProvider
{
    public bool IsConfigured(EmailOAuthProvider provider) => false;
}
