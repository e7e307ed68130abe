using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EmailJanitor.Abstractions;
using EmailJanitor.Imap;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

/// <summary>
/// One private Dovecot for every test in the collection, which runs its tests one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class MailServerCollection : ICollectionFixture<TestMailServer>
{
    public const string Name = "Mail server";
}

/// <summary>
/// Reports on the operation's own thread, so every report is seen before it returns.
/// </summary>
public sealed class Recorder<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

/// <summary>
/// A test mailbox on the private server.
/// </summary>
public sealed record TestMailAccount(string EmailAddress, string Password);

/// <summary>
/// Starts a private Dovecot (Debian's dovecot-imapd) on 127.0.0.1 with imaps and STARTTLS on free
/// ports, a test certificate whose CA is trusted for the test run, passwd-file accounts
/// and maildir storage under a temporary folder; stops it on dispose.
/// </summary>
public sealed class TestMailServer : IAsyncLifetime
{
    public const string Host = "127.0.0.1";

    private const string DovecotPath = "/usr/sbin/dovecot";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "ej-dovecot-" + Guid.NewGuid().ToString("N")[..12]);
    private int _accountCounter;
    private X509Certificate2? _testAuthority;
    private HttpListener? _crlServer;
    private byte[] _revocationList = [];

    /// <summary>The implicit-TLS (imaps) port.</summary>
    public int ImapsPort { get; private set; }

    /// <summary>The plain imap port, which offers STARTTLS.</summary>
    public int ImapPort { get; private set; }

    private string UsersPath => Path.Combine(_root, "users");

    private string PidPath => Path.Combine(_root, "run", "master.pid");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_root, "run"));
        Directory.CreateDirectory(Path.Combine(_root, "state"));
        Directory.CreateDirectory(Path.Combine(_root, "mail"));
        Directory.CreateDirectory(UsersPath);
        WriteCertificates();

        ImapsPort = GetFreePort();
        ImapPort = GetFreePort();
        File.WriteAllText(Path.Combine(_root, "dovecot.conf"), BuildConfig());
        Run("chown", "-R", "dovecot:dovecot", _root);
        Run("chmod", "755", _root);
        Run(DovecotPath, "-c", Path.Combine(_root, "dovecot.conf"));

        // The first greeting can wait for the auth process; one login proves the server ready.
        var probe = CreateAccount("probe");
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var client = await OpenClientAsync(probe);
                await client.DisconnectAsync(true);
                return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(200);
            }
        }
    }

    public async Task DisposeAsync()
    {
        if (File.Exists(PidPath) && int.TryParse(File.ReadAllText(PidPath).Trim(), out var pid))
        {
            Run("kill", pid.ToString());
            for (var i = 0; i < 50 && Directory.Exists($"/proc/{pid}"); i++)
            {
                await Task.Delay(100);
            }
        }

        _crlServer?.Close();
        if (_testAuthority is not null)
        {
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Remove(_testAuthority);
            _testAuthority.Dispose();
        }

        // Chain building caches the fetched CRL; that copy goes too.
        var crlCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "corefx", "cryptography", "crls");
        if (Directory.Exists(crlCache))
        {
            var pem = new string(PemEncoding.Write("X509 CRL", _revocationList));
            foreach (var file in Directory.GetFiles(crlCache).Where(file => File.ReadAllText(file).Trim() == pem))
            {
                File.Delete(file);
            }
        }

        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Adds a mailbox; the address is unique for the run and ends with the given domain, so the
    /// provider resolver sees Gmail or Yahoo.
    /// </summary>
    public TestMailAccount CreateAccount(string localPart = "user", string domain = "gmail.com")
    {
        var account = new TestMailAccount(
            $"{localPart}{++_accountCounter}@{domain}",
            "pw-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant());
        File.WriteAllText(Path.Combine(UsersPath, account.EmailAddress), $"{account.EmailAddress}:{{PLAIN}}{account.Password}\n");
        return account;
    }

    /// <summary>
    /// Opens a MailKit client over imaps, logged in as the account.
    /// </summary>
    public async Task<ImapClient> OpenClientAsync(TestMailAccount account)
    {
        var client = new ImapClient();
        try
        {
            await client.ConnectAsync(Host, ImapsPort, SecureSocketOptions.SslOnConnect);
            await client.AuthenticateAsync(account.EmailAddress, account.Password);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Appends the messages with their Date as the INTERNALDATE; the folder (and its parents) is
    /// created when missing.
    /// </summary>
    public async Task SeedAsync(TestMailAccount account, string folderName, params MimeMessage[] messages)
    {
        using var client = await OpenClientAsync(account);
        var folder = folderName == "INBOX" ? client.Inbox : client.GetFolder(client.PersonalNamespaces[0]);
        foreach (var name in folderName == "INBOX" ? [] : folderName.Split('/'))
        {
            folder = (await folder.GetSubfoldersAsync()).FirstOrDefault(subfolder => subfolder.Name == name)
                ?? (await folder.CreateAsync(name, true))!;
        }

        foreach (var message in messages)
        {
            await folder.AppendAsync(new AppendRequest(message, MessageFlags.None, message.Date));
        }

        await client.DisconnectAsync(true);
    }

    /// <summary>
    /// The folder's subjects in order.
    /// </summary>
    public async Task<string[]> SubjectsAsync(TestMailAccount account, string folderName)
    {
        using var client = await OpenClientAsync(account);
        var folder = await client.GetFolderAsync(folderName);
        await folder.OpenAsync(FolderAccess.ReadOnly);
        var summaries = folder.Count == 0 ? [] : await folder.FetchAsync(0, -1, MessageSummaryItems.Envelope);
        return summaries.Select(summary => summary.Envelope!.Subject ?? string.Empty).Order().ToArray();
    }

    /// <summary>
    /// An app-password request for the account: imaps for Ssl, the plain port otherwise.
    /// </summary>
    public ConnectionRequest Request(TestMailAccount account, ConnectionEncryption encryption = ConnectionEncryption.Ssl) => new(
        account.EmailAddress,
        account.Password,
        new ImapEndpoint(Host, encryption == ConnectionEncryption.Ssl ? ImapsPort : ImapPort, encryption),
        EmailAuthenticationMethod.AppPassword,
        EmailOAuthProvider.None,
        AllowInteractiveOAuth: false);

    /// <summary>
    /// An ImapEmailConnection logged in to the account over imaps.
    /// </summary>
    public async Task<ImapEmailConnection> ConnectAsync(TestMailAccount account)
    {
        var connection = new ImapEmailConnection(new EmailProviderResolver());
        Assert.True((await connection.ConnectAsync(Request(account), CancellationToken.None)).Succeeded);
        return connection;
    }

    /// <summary>
    /// Builds a plain-text message.
    /// </summary>
    public static MimeMessage CreateMessage(
        string from,
        string to,
        string subject,
        string body = "Hello.",
        DateTimeOffset? date = null)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Date = date ?? DateTimeOffset.Now;
        message.Body = new TextPart("plain") { Text = body };
        return message;
    }

    private void WriteCertificates()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest($"CN=EmailJanitor Test CA {Path.GetFileName(_root)}", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        using var ca = caRequest.CreateSelfSigned(notBefore, notBefore.AddDays(7));

        // Revocation is checked as for any server, so the CA publishes an empty CRL over HTTP.
        _revocationList = new CertificateRevocationListBuilder().Build(
            ca, BigInteger.One, notBefore.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, notBefore);
        var crlPort = GetFreePort();
        _crlServer = new HttpListener();
        _crlServer.Prefixes.Add($"http://{Host}:{crlPort}/");
        _crlServer.Start();
        _ = ServeRevocationListAsync(_crlServer, _revocationList);

        using var serverKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        request.CertificateExtensions.Add(
            CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://{Host}:{crlPort}/ca.crl"]));
        using var server = request.Create(ca, notBefore, notBefore.AddDays(6), RandomNumberGenerator.GetBytes(8));

        File.WriteAllText(Path.Combine(_root, "server.crt"), server.ExportCertificatePem());
        File.WriteAllText(Path.Combine(_root, "server.key"), serverKey.ExportPkcs8PrivateKeyPem());

        // The test CA is trusted for this run through the user's root store, which chain building
        // on Linux reads; DisposeAsync removes it.
        _testAuthority = X509CertificateLoader.LoadCertificate(ca.RawData);
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(_testAuthority);
    }

    private string BuildConfig() => $$"""
        base_dir = {{_root}}/run
        state_dir = {{_root}}/state
        instance_name = ejtest-{{Path.GetFileName(_root)}}
        log_path = {{_root}}/dovecot.log
        listen = {{Host}}
        protocols = imap
        ssl = yes
        ssl_cert = <{{_root}}/server.crt
        ssl_key = <{{_root}}/server.key
        disable_plaintext_auth = yes
        auth_mechanisms = plain login
        auth_failure_delay = 0
        default_login_user = dovenull
        default_internal_user = dovecot
        first_valid_uid = 1
        passdb {
          driver = passwd-file
          args = scheme=PLAIN {{UsersPath}}/%u
        }
        userdb {
          driver = static
          args = uid=dovecot gid=dovecot home={{_root}}/mail/%u
        }
        mail_location = maildir:~/Maildir
        namespace inbox {
          inbox = yes
          separator = /
          mailbox Sent {
            special_use = \Sent
            auto = subscribe
          }
          mailbox Trash {
            special_use = \Trash
            auto = subscribe
          }
          mailbox Junk {
            special_use = \Junk
            auto = subscribe
          }
        }
        service anvil {
          unix_listener anvil-auth-penalty {
            mode = 0
          }
        }
        service imap-login {
          inet_listener imap {
            port = {{ImapPort}}
          }
          inet_listener imaps {
            port = {{ImapsPort}}
            ssl = yes
          }
        }

        """;

    private static async Task ServeRevocationListAsync(HttpListener listener, byte[] revocationList)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            context.Response.ContentType = "application/pkix-crl";
            await context.Response.OutputStream.WriteAsync(revocationList);
            context.Response.Close();
        }
    }

    /// <summary>
    /// A loopback port with nothing listening on it.
    /// </summary>
    public static int GetFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void Run(string fileName, params string[] arguments)
    {
        // Output is not redirected: the Dovecot master keeps inherited handles open after it forks.
        using var process = Process.Start(fileName, arguments);
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            var log = Path.Combine(_root, "dovecot.log");
            throw new InvalidOperationException(
                $"{fileName} {string.Join(' ', arguments)} exited with {process.ExitCode}. " +
                (File.Exists(log) ? File.ReadAllText(log) : string.Empty));
        }
    }
}
