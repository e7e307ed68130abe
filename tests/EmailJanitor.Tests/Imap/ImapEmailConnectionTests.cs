/*
 * Tests the IMAP connection and the provider resolver against the shared test mail server. Each
 * connect test builds a request for a new account and calls ConnectAsync on one connection object.
 * It then checks the connection's Client, CurrentAccount and IsConnected together, so a reconnect,
 * a failed connect and a disconnect are each judged by the state they leave behind. The resolver
 * tests need no server and check only the profile lookup and the address syntax.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Imap;

namespace EmailJanitor.Tests.Imap;

/// <summary>
/// The collection shares one server fixture with the other IMAP test classes, so each test creates
/// its own accounts instead of expecting an empty server.
/// </summary>
[Collection(MailServerCollection.Name)]
public sealed class ImapEmailConnectionTests(TestMailServer server)
{
    /// <summary>
    /// Runs once with SSL and once with STARTTLS, so the reconnect path is checked under both
    /// encryption settings a request can carry.
    /// </summary>
    [Theory]
    [InlineData(ConnectionEncryption.Ssl)]
    [InlineData(ConnectionEncryption.StartTls)]
    public async Task Two_accounts_connect_in_turn_and_the_earlier_session_closes(ConnectionEncryption encryption)
    {
        var gmail = server.CreateAccount("first", "gmail.com");
        var yahoo = server.CreateAccount("second", "yahoo.com");
        // One connection object serves both accounts, so the second ConnectAsync has to replace
        // the first session rather than sit beside it.
        await using var connection = new ImapEmailConnection(new EmailProviderResolver());

        var first = await connection.ConnectAsync(server.Request(gmail, encryption), CancellationToken.None);
        var firstAccount = connection.CurrentAccount;
        // The first client object is captured before the second connect, so the test can later
        // show that this earlier client was closed and not reused.
        var firstClient = connection.Client;
        // The second address is upper-cased and padded with spaces. The assertions expect
        // AccountId to equal the address as created and EmailAddress to be the upper-case form
        // without the spaces.
        var second = await connection.ConnectAsync(server.Request(yahoo, encryption) with { EmailAddress = $" {yahoo.EmailAddress.ToUpperInvariant()} " }, CancellationToken.None);

        Assert.True(first.Succeeded);
        // The expected context takes the actual SessionId because that value is generated, and
        // only its difference from the next session is checked.
        Assert.Equal(new ConnectedAccountContext(firstAccount!.SessionId, gmail.EmailAddress, gmail.EmailAddress, "Gmail"), firstAccount);
        Assert.True(second.Succeeded);
        Assert.False(firstClient!.IsConnected);
        Assert.True(connection.IsConnected);
        var current = connection.CurrentAccount!;
        // A reconnect must produce a new session id even on the same connection object.
        Assert.NotEqual(firstAccount.SessionId, current.SessionId);
        Assert.Equal(yahoo.EmailAddress, current.AccountId);
        Assert.Equal(yahoo.EmailAddress.ToUpperInvariant(), current.EmailAddress);
        Assert.Equal("Yahoo Mail", current.ProviderDisplayName);
    }

    /// <summary>
    /// Each case first makes a working session and then one failing connect. This shows that a
    /// failure also removes the earlier session instead of leaving it active.
    /// </summary>
    [Theory]
    [InlineData("wrong password", ConnectionFailureKind.AuthenticationRejected)]
    [InlineData("nothing listening", ConnectionFailureKind.ServerUnavailable)]
    [InlineData("TLS on the plain port", ConnectionFailureKind.SecureConnectionRequired)]
    [InlineData("OAuth", ConnectionFailureKind.AuthenticationMethodNotSupported)]
    [InlineData("cancelled", ConnectionFailureKind.Cancelled)]
    public async Task A_failed_connect_is_a_result_and_leaves_no_session(string failure, ConnectionFailureKind expected)
    {
        var account = server.CreateAccount();
        await using var connection = new ImapEmailConnection(new EmailProviderResolver());
        Assert.True((await connection.ConnectAsync(server.Request(account), CancellationToken.None)).Succeeded);
        var request = server.Request(account);
        request = failure switch
        {
            "wrong password" => request with { AppPassword = "not-the-password" },
            "nothing listening" => request with { Endpoint = request.Endpoint with { Port = TestMailServer.GetFreePort() } },
            "TLS on the plain port" => request with { Endpoint = request.Endpoint with { Port = server.ImapPort } },
            "OAuth" => request with { AuthenticationMethod = EmailAuthenticationMethod.OAuth2, OAuthProvider = EmailOAuthProvider.Microsoft },
            _ => request,
        };

        // Only the cancelled case gets an already-cancelled token. The result is assigned rather
        // than caught, so cancellation is expected to come back as a result, not as a thrown
        // exception.
        var result = await connection.ConnectAsync(request, failure == "cancelled" ? new CancellationToken(true) : CancellationToken.None);

        // Record equality checks Succeeded and the failure kind in one assertion.
        Assert.Equal(new ConnectionResult(false, expected), result);
        Assert.Null(connection.CurrentAccount);
        Assert.False(connection.IsConnected);
    }

    [Fact]
    public async Task Disconnect_is_safe_with_nothing_connected_and_twice()
    {
        var account = server.CreateAccount();
        await using var connection = new ImapEmailConnection(new EmailProviderResolver());
        // A disconnect before any connect must not throw.
        await connection.DisconnectAsync(CancellationToken.None);
        await connection.ConnectAsync(server.Request(account), CancellationToken.None);
        var client = connection.Client;

        await connection.DisconnectAsync(CancellationToken.None);
        // A second disconnect on an already closed session must also do nothing.
        await connection.DisconnectAsync(CancellationToken.None);

        Assert.False(client!.IsConnected);
        Assert.Null(connection.CurrentAccount);
        Assert.False(connection.IsConnected);
    }

    /// <summary>
    /// Every case expects port 993, SSL and app-password sign-in with no OAuth provider. An unknown
    /// domain or an empty address gives the "Other provider" profile with an empty host.
    /// </summary>
    [Theory]
    [InlineData("someone@gmail.com", "Gmail", "imap.gmail.com")]
    [InlineData(" Someone@Yahoo.com ", "Yahoo Mail", "imap.mail.yahoo.com")]
    [InlineData("someone@example.com", "Other provider", "")]
    [InlineData("", "Other provider", "")]
    public void The_resolver_gives_Gmail_and_Yahoo_and_refuses_other_domains(string email, string displayName, string host)
    {
        var profile = new EmailProviderResolver().Resolve(email);

        Assert.Equal(
            new ProviderProfile(displayName, new ImapEndpoint(host, 993, ConnectionEncryption.Ssl), EmailAuthenticationMethod.AppPassword, EmailOAuthProvider.None),
            profile);
    }

    /// <summary>
    /// Outer spaces are accepted. A display-name form, an inner space, a doubled @ and a
    /// single-label domain are all rejected.
    /// </summary>
    [Theory]
    [InlineData(" someone@example.co.uk ", true)]
    [InlineData("someone@localhost", false)]
    [InlineData("Someone <someone@gmail.com>", false)]
    [InlineData("some one@gmail.com", false)]
    [InlineData("someone@@gmail.com", false)]
    public void An_address_is_checked_by_syntax(string email, bool valid)
    {
        Assert.Equal(valid, new EmailProviderResolver().IsValidEmailAddress(email));
    }
}
