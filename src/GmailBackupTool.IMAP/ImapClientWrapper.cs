/*
 * Wraps MailKit's ImapClient to connect to an IMAP server, list folders with optional message
 * counts, search a folder for message UIDs, download or append messages and save them as .eml
 * files. Static methods open a throwaway client per call, validate input and turn exceptions into
 * Result failures; instance methods reuse one client that ConnectAsync must set up first, which
 * EnsureConnected checks on every call. Both paths share ConnectAndAuthenticateAsync, which picks
 * the TLS mode, timeout and either password or OAuth2 login. Authentication failures are turned
 * into readable messages, with provider hints chosen first from the email address and then from
 * the host name.
 */
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Search;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace GmailBackupTool.IMAP
{
    /// <summary>
    /// Wrapper around MailKit ImapClient.
    /// </summary>
    public class ImapClientWrapper : IDisposable
    {
        /// <summary>
        /// The live connection used by the instance methods; null until ConnectAsync runs and set
        /// back to null by Dispose.
        /// </summary>
        private ImapClient? _client;
        private bool _disposed;

        private readonly string _host;
        private readonly int _port;
        private readonly bool _useSsl;
        private readonly string _email;
        /// <summary>
        /// Holds a password when _authMode is Password and an OAuth2 access token when it is
        /// OAuth2; ConnectAndAuthenticateAsync decides which way it is sent.
        /// </summary>
        private readonly string _credential;
        private readonly ImapAuthMode _authMode;
        private readonly bool _allowInvalidSsl;
        private readonly int _timeoutSeconds;

        /// <summary>Create with username / password (or app password).</summary>
        public ImapClientWrapper(
            string host,
            int port,
            bool useSsl,
            string email,
            string password,
            bool allowInvalidSslCertificates = false,
            int timeoutSeconds = 120) : this(host, port, useSsl, email, password, ImapAuthMode.Password, allowInvalidSslCertificates, timeoutSeconds)
        {
        }

        /// <summary>Create with username / credential and auth mode.</summary>
        public ImapClientWrapper(
            string host,
            int port,
            bool useSsl,
            string email,
            string credential,
            ImapAuthMode authMode,
            bool allowInvalidSslCertificates = false,
            int timeoutSeconds = 120)
        {
            _host = host;
            _port = port;
            _useSsl = useSsl;
            _email = email;
            _credential = credential;
            _authMode = authMode;
            _allowInvalidSsl = allowInvalidSslCertificates;
            // A zero or negative timeout falls back to 120 seconds, so the value passed on is
            // always positive; for example -5 becomes 120.
            _timeoutSeconds = timeoutSeconds > 0 ? timeoutSeconds : 120;
        }

        /// <summary>
        /// Builds an OAuth2 wrapper for Gmail using the host and port from ServiceEndpoints, with
        /// SSL from the first byte and certificate checking left on.
        /// </summary>
        public static ImapClientWrapper ForGmailOAuth(string email, string accessToken, int timeoutSeconds = 120)
        {
            return new ImapClientWrapper(ServiceEndpoints.GmailImapHost, ServiceEndpoints.GmailImapPort, true, email, accessToken, ImapAuthMode.OAuth2, allowInvalidSslCertificates: false, timeoutSeconds: timeoutSeconds);
        }

        /// <summary>
        /// Connects, logs in and logs out once to check the settings, without keeping a client.
        /// Blank input fails before any network call, and the certificate and timeout settings come
        /// from ImapClientSettings, not from the caller.
        /// </summary>
        public static async Task<Result> TestConnectionAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(host)) return Result.Fail("IMAP server hostname is required.");
            if (string.IsNullOrWhiteSpace(email)) return Result.Fail("Email address is required.");
            if (string.IsNullOrWhiteSpace(password)) return Result.Fail("Password is required.");

            using var client = new ImapClient();
            try
            {
                await ConnectAndAuthenticateAsync(client, host, port, useSsl, email, password, ImapAuthMode.Password, ImapClientSettings.AllowInvalidSslCertificates, ImapClientSettings.TimeoutSeconds, token).ConfigureAwait(false);
                // Passing false skips the QUIT command; the client is disposed by the using
                // declaration anyway.
                await client.DisconnectAsync(false, token).ConfigureAwait(false);
                return Result.Ok();
            }
            catch (AuthenticationException authEx)
            {
                // Authentication errors get the provider-specific hint text; every other error is
                // reported with host and port.
                return Result.Fail(BuildAuthFailMessage(email, host, authEx.Message));
            }
            catch (OperationCanceledException)
            {
                return Result.Fail("Connection test was cancelled.");
            }
            catch (Exception ex)
            {
                return Result.Fail($"Could not connect to {host}:{port}.\n\nDetails: {ex.Message}");
            }
        }

        /// <summary>
        /// Same check as TestConnectionAsync but always against the Gmail endpoint with an OAuth2
        /// token, so an authentication failure is reported as a likely expired token.
        /// </summary>
        public static async Task<Result> TestConnectionWithOAuthAsync(string email, string accessToken, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(email)) return Result.Fail("Email address is required.");
            if (string.IsNullOrWhiteSpace(accessToken)) return Result.Fail("Access token is required.");

            using var client = new ImapClient();
            try
            {
                await ConnectAndAuthenticateAsync(client, ServiceEndpoints.GmailImapHost, ServiceEndpoints.GmailImapPort, true, email, accessToken, ImapAuthMode.OAuth2, ImapClientSettings.AllowInvalidSslCertificates, timeoutSeconds: ImapClientSettings.TimeoutSeconds, token).ConfigureAwait(false);
                await client.DisconnectAsync(false, token).ConfigureAwait(false);
                return Result.Ok();
            }
            catch (AuthenticationException authEx)
            {
                return Result.Fail($"OAuth authentication failed for {email}.\n\nThe access token may have expired. Please sign in again.\n\nDetails: {authEx.Message}");
            }
            catch (OperationCanceledException)
            {
                return Result.Fail("Connection test was cancelled.");
            }
            catch (Exception ex)
            {
                return Result.Fail($"Could not connect to Gmail IMAP.\n\nDetails: {ex.Message}");
            }
        }

        /// <summary>
        /// Blank input returns an already completed failed task, so no connection is made;
        /// otherwise folder listing goes ahead with a STATUS count for each folder.
        /// </summary>
        public static Task<Result<List<FolderItem>>> GetFoldersWithCountsAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(host)) return Task.FromResult(Result<List<FolderItem>>.Fail("IMAP server hostname is required."));
            if (string.IsNullOrWhiteSpace(email)) return Task.FromResult(Result<List<FolderItem>>.Fail("Email address is required."));
            if (string.IsNullOrWhiteSpace(password)) return Task.FromResult(Result<List<FolderItem>>.Fail("Password is required."));
            return GetFoldersWithCountsInternalAsync(host, port, useSsl, email, password, ImapAuthMode.Password, token);
        }

        /// <summary>
        /// Same validation as GetFoldersWithCountsAsync, but counts are skipped, so every
        /// EmailCount comes back as 0 and one STATUS round trip per folder is saved.
        /// </summary>
        public static Task<Result<List<FolderItem>>> GetFoldersAsync(string host, int port, bool useSsl, string email, string password, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(host)) return Task.FromResult(Result<List<FolderItem>>.Fail("IMAP server hostname is required."));
            if (string.IsNullOrWhiteSpace(email)) return Task.FromResult(Result<List<FolderItem>>.Fail("Email address is required."));
            if (string.IsNullOrWhiteSpace(password)) return Task.FromResult(Result<List<FolderItem>>.Fail("Password is required."));
            return GetFoldersInternalAsync(host, port, useSsl, email, password, ImapAuthMode.Password, includeCounts: false, token: token);
        }

        public static Task<Result<List<FolderItem>>> GetFoldersWithCountsOAuthAsync(string email, string accessToken, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(email)) return Task.FromResult(Result<List<FolderItem>>.Fail("Email address is required."));
            if (string.IsNullOrWhiteSpace(accessToken)) return Task.FromResult(Result<List<FolderItem>>.Fail("Access token is required."));
            return GetFoldersWithCountsInternalAsync(ServiceEndpoints.GmailImapHost, ServiceEndpoints.GmailImapPort, true, email, accessToken, ImapAuthMode.OAuth2, token);
        }

        public static Task<Result<List<FolderItem>>> GetFoldersOAuthAsync(string email, string accessToken, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(email)) return Task.FromResult(Result<List<FolderItem>>.Fail("Email address is required."));
            if (string.IsNullOrWhiteSpace(accessToken)) return Task.FromResult(Result<List<FolderItem>>.Fail("Access token is required."));
            return GetFoldersInternalAsync(ServiceEndpoints.GmailImapHost, ServiceEndpoints.GmailImapPort, true, email, accessToken, ImapAuthMode.OAuth2, includeCounts: false, token: token);
        }

        /// <summary>
        /// Thin wrapper that fixes includeCounts to true.
        /// </summary>
        private static async Task<Result<List<FolderItem>>> GetFoldersWithCountsInternalAsync(
            string host,
            int port,
            bool useSsl,
            string email,
            string credential,
            ImapAuthMode authMode,
            CancellationToken token)
        {
            return await GetFoldersInternalAsync(host, port, useSsl, email, credential, authMode, includeCounts: true, token: token).ConfigureAwait(false);
        }

        /// <summary>
        /// Converts exceptions from GetFoldersWithCountsCoreAsync into a Result. The core method
        /// rewraps authentication errors as a plain Exception carrying the hint message, so those
        /// normally reach the last catch, and its message is returned as is.
        /// </summary>
        private static async Task<Result<List<FolderItem>>> GetFoldersInternalAsync(
            string host,
            int port,
            bool useSsl,
            string email,
            string credential,
            ImapAuthMode authMode,
            bool includeCounts,
            CancellationToken token)
        {
            try
            {
                var folders = await GetFoldersWithCountsCoreAsync(host, port, useSsl, email, credential, authMode, includeCounts, token).ConfigureAwait(false);
                return Result<List<FolderItem>>.Ok(folders);
            }
            catch (AuthenticationException ex)
            {
                return Result<List<FolderItem>>.Fail(BuildAuthFailMessage(email, host, ex.Message));
            }
            catch (OperationCanceledException)
            {
                return Result<List<FolderItem>>.Fail("Folder load was cancelled.");
            }
            catch (Exception ex)
            {
                return Result<List<FolderItem>>.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Does the actual listing on a short-lived client that the finally block always
        /// disconnects and disposes, whether the call succeeds, fails or is cancelled.
        /// </summary>
        private static async Task<List<FolderItem>> GetFoldersWithCountsCoreAsync(
            string host,
            int port,
            bool useSsl,
            string email,
            string credential,
            ImapAuthMode authMode,
            bool includeCounts,
            CancellationToken token)
        {
            var client = new ImapClient();
            try
            {
                await ConnectAndAuthenticateAsync(client, host, port, useSsl, email, credential, authMode, ImapClientSettings.AllowInvalidSslCertificates, ImapClientSettings.TimeoutSeconds, token).ConfigureAwait(false);

                // Lists only the first personal namespace, non-recursively as the false argument
                // requests; a server reporting no personal namespace makes this index throw, which
                // surfaces as "Could not list folders".
                var all = await client.GetFoldersAsync(client.PersonalNamespaces[0], false, token).ConfigureAwait(false);
                var result = new List<FolderItem>(all.Count);

                foreach (var f in all)
                {
                    token.ThrowIfCancellationRequested();
                    // Folders flagged NoSelect cannot be opened or counted, so they are left out
                    // of the result.
                    if (f.Attributes.HasFlag(FolderAttributes.NoSelect)) continue;

                    int count = 0;
                    if (includeCounts)
                    {
                        try
                        {
                            // A STATUS failure on one folder does not stop the listing; that
                            // folder is kept with a count of 0.
                            await f.StatusAsync(StatusItems.Count, token).ConfigureAwait(false);
                            count = f.Count;
                        }
                        catch
                        {
                            count = 0;
                        }
                    }

                    result.Add(new FolderItem
                    {
                        FullPath = f.FullName,
                        DisplayName = f.Name,
                        EmailCount = count,
                        IsSelected = true
                    });
                }

                // Puts INBOX first whatever its case, then orders the rest by path ignoring case;
                // for example Sent, inbox and Archive come out as inbox, Archive, Sent.
                result.Sort((a, b) =>
                {
                    if (a.FullPath.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return -1;
                    if (b.FullPath.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return 1;
                    return string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase);
                });

                return result;
            }
            catch (AuthenticationException authEx)
            {
                throw new Exception(BuildAuthFailMessage(email, host, authEx.Message), authEx);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown untouched so GetFoldersInternalAsync can report it as a
                // cancelled load instead of a listing error.
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"Could not list folders: {ex.Message}", ex);
            }
            finally
            {
                // Disconnect errors are swallowed and CancellationToken.None is used, so cleanup
                // still runs after the caller's token has been cancelled.
                try
                {
                    if (client.IsConnected)
                        await client.DisconnectAsync(false, CancellationToken.None).ConfigureAwait(false);
                }
                catch { }

                client.Dispose();
            }
        }

        /// <summary>Open an IMAP server connection.</summary>
        public async Task<Result> ConnectAsync(CancellationToken token = default)
        {
            try
            {
                // Any earlier session is logged out and disposed before a fresh client is created,
                // so calling ConnectAsync again reconnects instead of leaking the old connection.
                await DisconnectAsync().ConfigureAwait(false);
                _client?.Dispose();
                _client = new ImapClient();

                await ConnectAndAuthenticateAsync(_client, _host, _port, _useSsl, _email, _credential, _authMode, _allowInvalidSsl, _timeoutSeconds, token).ConfigureAwait(false);

                return Result.Ok();
            }
            catch (AuthenticationException authEx)
            {
                // OAuth2 rejections get a short message; password rejections get the provider hint
                // from BuildAuthFailMessage.
                return _authMode == ImapAuthMode.OAuth2
                    ? Result.Fail($"OAuth authentication rejected by the server.\n\n{authEx.Message}")
                    : Result.Fail(BuildAuthFailMessage(_email, _host, authEx.Message));
            }
            catch (OperationCanceledException)
            {
                return Result.Fail("Connection was cancelled.");
            }
            catch (Exception ex)
            {
                return Result.Fail($"Connection error: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends QUIT when connected and swallows every error, so it can be called at any time,
        /// including before ConnectAsync or twice in a row.
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                if (_client != null && _client.IsConnected)
                    await _client.DisconnectAsync(quit: true).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared connect-and-login step for static and instance paths. It sets the certificate
        /// callback and timeout before connecting, because they must be in place when the TLS
        /// handshake and first command happen.
        /// </summary>
        private static async Task ConnectAndAuthenticateAsync(
            ImapClient client,
            string host,
            int port,
            bool useSsl,
            string email,
            string credential,
            ImapAuthMode authMode,
            bool allowInvalidSsl,
            int timeoutSeconds,
            CancellationToken token)
        {
            if (allowInvalidSsl)
            {
                // When allowed, this callback accepts every server certificate, whatever chain or
                // name errors it has.
                client.ServerCertificateValidationCallback =
                    (_, _, _, _) => true;
            }

            // Converts seconds to the milliseconds MailKit expects, with a 1000 ms floor; 120
            // gives 120000, and 0 from the static settings gives 1000.
            client.Timeout = Math.Max(1_000, timeoutSeconds * 1000);

            // SslOnConnect starts TLS right away, as on port 993; StartTlsWhenAvailable connects
            // in plain text and upgrades only if the server offers STARTTLS.
            var socketOptions = useSsl
                ? SecureSocketOptions.SslOnConnect
                : SecureSocketOptions.StartTlsWhenAvailable;

            await client.ConnectAsync(host, port, socketOptions, token).ConfigureAwait(false);

            if (authMode == ImapAuthMode.OAuth2)
            {
                // OAuth2 logs in through the SASL OAuth2 mechanism with the email as user and the
                // credential as bearer token; password mode uses the plain user and password
                // overload.
                var oauth2 = new SaslMechanismOAuth2(email, credential);
                await client.AuthenticateAsync(oauth2, token).ConfigureAwait(false);
            }
            else
            {
                await client.AuthenticateAsync(email, credential, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Instance version of folder listing on the connected client. Unlike the static path it
        /// always requests counts, omits any folder whose STATUS fails instead of counting it as 0,
        /// and does not sort the result.
        /// </summary>
        public async Task<Result<List<FolderItem>>> GetFoldersAsync(CancellationToken token = default)
        {
            try
            {
                EnsureConnected();

                var result = new List<FolderItem>();
                var all = await _client!.GetFoldersAsync(_client.PersonalNamespaces[0], StatusItems.None, false, token).ConfigureAwait(false);

                foreach (var folder in all)
                {
                    token.ThrowIfCancellationRequested();
                    if (folder.Attributes.HasFlag(FolderAttributes.NoSelect))
                        continue;

                    int count = 0;
                    try
                    {
                        await folder.StatusAsync(StatusItems.Count, token).ConfigureAwait(false);
                        count = folder.Count;
                    }
                    catch
                    {
                        continue;
                    }

                    result.Add(new FolderItem
                    {
                        FullPath = folder.FullName,
                        DisplayName = folder.Name,
                        EmailCount = count,
                        IsSelected = true
                    });
                }

                return Result<List<FolderItem>>.Ok(result);
            }
            catch (OperationCanceledException)
            {
                return Result<List<FolderItem>>.Fail("Folder fetch was cancelled.");
            }
            catch (Exception ex)
            {
                return Result<List<FolderItem>>.Fail($"Failed to fetch folders: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the folder read-only and returns the UIDs that match the filters together with
        /// that open folder. The caller owns the folder afterwards and must close it. Not-connected
        /// and not-found errors are thrown, not returned as a Result.
        /// </summary>
        public async Task<(List<UniqueId> uids, IMailFolder folder)> GetFolderUidsAndOpenAsync(
            string folderPath,
            uint lastKnownUid,
            DateTime? dateFrom = null,
            DateTime? dateTo = null,
            CancellationToken token = default)
        {
            EnsureConnected();

            IMailFolder folder;
            try
            {
                folder = await _client!.GetFolderAsync(folderPath, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Lookup failures are rethrown as InvalidOperationException with the folder path
                // in the message, keeping the original as inner exception.
                throw new InvalidOperationException($"Could not locate folder '{folderPath}': {ex.Message}", ex);
            }

            try
            {
                await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);

                var query = BuildUidSearchQuery(lastKnownUid, dateFrom, dateTo);
                var uids = new List<UniqueId>(await folder.SearchAsync(query, token).ConfigureAwait(false));

                return (uids, folder);
            }
            catch
            {
                // If opening or searching fails, the folder is closed again before the error is
                // rethrown, so a failed call does not leave it open.
                try
                {
                    if (folder.IsOpen)
                        await folder.CloseAsync(false, token).ConfigureAwait(false);
                }
                catch { }

                throw;
            }
        }

        /// <summary>
        /// Builds an AND of the optional filters on top of All. With no UID and no dates it matches
        /// every message in the folder.
        /// </summary>
        private static SearchQuery BuildUidSearchQuery(uint lastKnownUid, DateTime? dateFrom, DateTime? dateTo)
        {
            var query = SearchQuery.All;

            // Zero means no earlier run, so no UID filter is added; for example 500 restricts the
            // search to UIDs 501 up to the maximum, fetching only messages newer than the last
            // backup.
            if (lastKnownUid > 0)
            {
                var range = new UniqueIdRange(new UniqueId(lastKnownUid + 1), UniqueId.MaxValue);
                query = query.And(SearchQuery.Uids(range));
            }

            // Only the date part is used, so a start value with a time of day still includes that
            // whole first day.
            if (dateFrom.HasValue)
                query = query.And(SearchQuery.SentSince(dateFrom.Value.Date));

            // SENTBEFORE excludes its own day, so the end date is moved to midnight of the
            // following day; a dateTo at 15:00 thus includes every message sent on that day.
            if (dateTo.HasValue)
                query = query.And(SearchQuery.SentBefore(dateTo.Value.Date.AddDays(1)));

            return query;
        }

        /// <summary>
        /// Opens the folder read-only, downloads one full message by UID and closes the folder
        /// again, so each call costs an open and a close round trip.
        /// </summary>
        public async Task<Result<MimeMessage>> FetchMessageAsync(string folderPath, UniqueId uid, CancellationToken token = default)
        {
            try
            {
                EnsureConnected();

                var folder = await _client!.GetFolderAsync(folderPath, token).ConfigureAwait(false);
                await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);

                var message = await folder.GetMessageAsync(uid, token, null).ConfigureAwait(false);

                await folder.CloseAsync(false, token).ConfigureAwait(false);

                return Result<MimeMessage>.Ok(message);
            }
            catch (OperationCanceledException)
            {
                return Result<MimeMessage>.Fail("Message fetch was cancelled.");
            }
            catch (Exception ex)
            {
                return Result<MimeMessage>.Fail($"Failed to fetch message UID {uid} from {folderPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Static and needs no connection. It creates missing parent directories and overwrites any
        /// existing file at the path, because FileMode.Create truncates it.
        /// </summary>
        public static async Task<Result<string>> SaveEmlAsync(MimeMessage message, string outputPath, CancellationToken token = default)
        {
            try
            {
                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // FileShare.None blocks other writers while the file is written, and the 80 KiB
                // buffer with async I/O suits streaming large messages.
                using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 80 * 1024, useAsync: true))
                {
                    await message.WriteToAsync(stream, token).ConfigureAwait(false);
                }

                return Result<string>.Ok(outputPath);
            }
            catch (OperationCanceledException)
            {
                // A cancelled or failed write deletes the partial file, so no truncated .eml is
                // left behind.
                TryDeleteFile(outputPath);
                return Result<string>.Fail("Save was cancelled.");
            }
            catch (Exception ex)
            {
                TryDeleteFile(outputPath);
                return Result<string>.Fail($"Failed to save EML: {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads a message into a folder opened read-write and marks it as seen, then waits
        /// delayMs before returning, which spaces out repeated appends. The wait happens after the
        /// folder is closed, so a cancellation during the delay reports "Append was cancelled."
        /// although the message was already stored.
        /// </summary>
        public async Task<Result> AppendMessageAsync(string folderPath, MimeMessage message, int delayMs = 1000, CancellationToken token = default)
        {
            try
            {
                EnsureConnected();

                var folder = await _client!.GetFolderAsync(folderPath, token).ConfigureAwait(false);
                await folder.OpenAsync(FolderAccess.ReadWrite, token).ConfigureAwait(false);
                await folder.AppendAsync(message, MessageFlags.Seen, token).ConfigureAwait(false);
                await folder.CloseAsync(false, token).ConfigureAwait(false);

                if (delayMs > 0)
                    await Task.Delay(delayMs, token).ConfigureAwait(false);

                return Result.Ok();
            }
            catch (OperationCanceledException)
            {
                return Result.Fail("Append was cancelled.");
            }
            catch (Exception ex)
            {
                return Result.Fail($"Failed to append to {folderPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Both checks are needed: a client can be connected but not yet logged in, for example
        /// when authentication failed inside ConnectAsync.
        /// </summary>
        private void EnsureConnected()
        {
            if (_client == null || !_client.IsConnected || !_client.IsAuthenticated)
                throw new InvalidOperationException("IMAP client is not connected. Call ConnectAsync() first.");
        }

        /// <summary>
        /// Uses the address-based hint when there is one and falls back to a host-based hint; when
        /// both are blank the Requirement line is left out entirely.
        /// </summary>
        private static string BuildAuthFailMessage(string email, string host, string details)
        {
            var emailHint = ProviderAutoDetect.GetAppPasswordHint(email);
            string reqLine = string.IsNullOrWhiteSpace(emailHint) ? GetHostAuthHint(host) : emailHint;

            return
                "Authentication failed. The email server rejected the login.\n\n" +
                (string.IsNullOrWhiteSpace(reqLine) ? "" : $"Requirement: {reqLine}\n\n") +
                "Please verify the email address and password, and make sure IMAP access is enabled.\n\n" +
                $"Server details: {details}";
        }

        /// <summary>
        /// Matches lower-cased substrings of the host in the order given and returns the first hit;
        /// for example imap.mail.me.com yields the iCloud hint, and an unknown host yields an empty
        /// string.
        /// </summary>
        private static string GetHostAuthHint(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;
            host = host.ToLowerInvariant();

            if (host.Contains("gmail"))
                return "Gmail requires an App Password when 2-Step Verification is enabled.";

            if (host.Contains("yahoo") || host.Contains("aol"))
                return "Yahoo/AOL require an app password for third-party IMAP clients.";

            if (host.Contains("icloud") || host.Contains("me.com"))
                return "iCloud requires an app-specific password for third-party IMAP clients.";

            if (host.Contains("outlook") || host.Contains("office365"))
                return "Microsoft accounts may block basic IMAP login when modern authentication is enforced.";

            return string.Empty;
        }

        private static void TryDeleteFile(string path)
        {
            // Every error is swallowed so that cleanup never replaces the failure already being
            // reported.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Runs only once because of the _disposed flag; it sends QUIT synchronously if still
        /// connected and ignores any error, so it can run after a dropped connection.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                if (_client != null)
                {
                    if (_client.IsConnected)
                        _client.Disconnect(quit: true);

                    _client.Dispose();
                    _client = null;
                }
            }
            catch
            {
            }
        }
    }
}
