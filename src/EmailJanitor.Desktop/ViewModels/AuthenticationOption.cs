/*
 * Describes one sign-in choice; ToString returns DisplayName so list controls show it.
 */
namespace EmailJanitor.Desktop.ViewModels;

using EmailJanitor.Abstractions;

public sealed record AuthenticationOption(string DisplayName, EmailAuthenticationMethod Method, EmailOAuthProvider OAuthProvider, string HelpText)
{
    public override string ToString() => DisplayName;
}
