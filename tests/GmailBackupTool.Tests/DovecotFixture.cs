using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GmailBackupTool.Tests
{
    /// <summary>
    /// xUnit builds one DovecotFixture for all classes marked [Collection("Imap")], so the server
    /// starts once per run rather than once per class.
    /// </summary>
    [CollectionDefinition("Imap")]
    public class ImapCollection : ICollectionFixture<DovecotFixture> { }

    /// <summary>A private Dovecot (Debian's dovecot-imapd) on 127.0.0.1 with throw-away users.</summary>
    public class DovecotFixture : IDisposable
    {
        public const string Password = "secret";
        private readonly string _base;
        private readonly string _config;
        /// <summary>
        /// Counter for generated user names, raised with Interlocked so concurrent calls still get
        /// distinct names.
        /// </summary>
        private int _users;

        public int Port { get; }

        /// <summary>The IMAPS listener (snake-oil certificate), where XOAUTH2 tokens are checked against the Google stand-in.</summary>
        public int TlsPort { get; }

        public DovecotFixture()
        {
            _base = TempDir.Create("dovecot");
            // Each port comes from FreePort, which binds port 0 on loopback, reads the port the OS
            // chose and releases it for Dovecot.
            Port = FreePort();
            TlsPort = FreePort();
            Directory.CreateDirectory(Path.Combine(_base, "run"));
            Directory.CreateDirectory(Path.Combine(_base, "mail"));
            // The password file starts empty; CreateUser appends one line per user.
            File.WriteAllText(Path.Combine(_base, "passwd"), string.Empty);
            File.WriteAllText(Path.Combine(_base, "oauth2.conf.ext"), $@"introspection_mode = auth
introspection_url = {GoogleStandInFixture.SharedServer.BaseUrl}/oauth2/v3/userinfo
username_attribute = email
");
            _config = Path.Combine(_base, "dovecot.conf");
            File.WriteAllText(_config, $@"protocols = imap
listen = 127.0.0.1
base_dir = {_base}/run
state_dir = {_base}/run
ssl = yes
ssl_cert = </etc/ssl/certs/ssl-cert-snakeoil.pem
ssl_key = </etc/ssl/private/ssl-cert-snakeoil.key
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2 oauthbearer
log_path = {_base}/dovecot.log
service imap-login {{
  inet_listener imap {{
    address = 127.0.0.1
    port = {Port}
  }}
  inet_listener imaps {{
    address = 127.0.0.2
    port = {TlsPort}
  }}
}}
passdb {{
  driver = passwd-file
  args = scheme=PLAIN username_format=%u {_base}/passwd
}}
passdb {{
  driver = oauth2
  mechanisms = xoauth2 oauthbearer
  args = {_base}/oauth2.conf.ext
}}
userdb {{
  driver = static
  args = uid=dovecot gid=dovecot home={_base}/mail/%u
}}
mail_location = maildir:{_base}/mail/%u/Maildir
first_valid_uid = 1
local 127.0.0.1 {{
  ssl = no
}}
");
            // The static userdb runs mailbox access as the dovecot user, so it must own the mail
            // tree and be able to traverse the base folder; these commands need enough privilege,
            // and Run fails the fixture on a non-zero exit.
            Run("chown", $"-R dovecot:dovecot {_base}/mail");
            Run("chmod", $"755 {_base}");
            Run("dovecot", $"-c {_config}");
            // Waits up to 100 × 100 ms, about ten seconds, for the port to accept connections; on
            // failure the assertion shows Dovecot's log.
            for (int i = 0; i < 100 && !CanConnect(); i++)
                Thread.Sleep(100);
            Assert.True(CanConnect(), "Dovecot did not start: " + File.ReadAllText(Path.Combine(_base, "dovecot.log")));
        }

        /// <summary>A new, empty mailbox user.</summary>
        public string CreateUser(string user = null)
        {
            user ??= $"user{Interlocked.Increment(ref _users)}@example.test";
            File.AppendAllText(Path.Combine(_base, "passwd"), $"{user}:{{PLAIN}}{Password}\n");
            return user;
        }

        public ImapClient Connect(string user)
        {
            var client = new ImapClient();
            client.Connect("127.0.0.1", Port, MailKit.Security.SecureSocketOptions.None);
            client.Authenticate(user, Password);
            return client;
        }

        /// <summary>Appends messages to a folder, creating it (and its parents) when missing.</summary>
        public void Append(string user, string folderPath, params MimeMessage[] messages)
        {
            using var client = Connect(user);
            // INBOX is taken as is; any other path is walked and created level by level by
            // GetOrCreate.
            IMailFolder folder = folderPath == "INBOX" ? client.Inbox : GetOrCreate(client, folderPath);
            foreach (var message in messages)
                folder.Append(message, MessageFlags.Seen, message.Date);
            client.Disconnect(true);
        }

        private static IMailFolder GetOrCreate(ImapClient client, string path)
        {
            // Walks from the first personal namespace; "Projects/Alpha" looks for Projects, then
            // Alpha inside it, creating each missing level as a folder that can hold messages.
            IMailFolder parent = client.GetFolder(client.PersonalNamespaces[0]);
            foreach (string part in path.Split('/'))
            {
                IMailFolder next = null;
                foreach (var sub in parent.GetSubfolders(false))
                    if (sub.Name == part) next = sub;
                parent = next ?? parent.Create(part, true);
            }
            return parent;
        }

        private bool CanConnect()
        {
            try { using var tcp = new TcpClient("127.0.0.1", Port); return true; }
            catch { return false; }
        }

        private static void Run(string file, string args)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args));
            process.WaitForExit();
            // A non-zero exit fails the calling test or fixture with the command line in the
            // message.
            Assert.True(process.ExitCode == 0, $"{file} {args} exited with {process.ExitCode}");
        }

        private static int FreePort()
        {
            var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Stopping is best effort: a failure while disposing is swallowed.
            try { Run("dovecot", $"-c {_config} stop"); } catch { }
        }
    }
}
