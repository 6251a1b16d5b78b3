/*
 * Holds a fixed, in-memory catalog of IMAP server settings for several mail services, each with a
 * host, port 993 with SSL, and optional setup hints. GetById looks up an entry by its exact key.
 * DetectFromEmail takes the domain from an address, resolves it through a small domain table or
 * one of two prefix and suffix rules, and then calls GetById. GetAll exposes every entry for
 * listing. Both tables are built once by static initializers and nothing here changes them later,
 * so calls need no particular order.
 */
using System;
using System.Collections.Generic;
namespace GmailBackupTool.Common.Helpers
{
    public static class ProviderConfig
    {
        /// <summary>
        /// Each key repeats the ProviderId of its entry, so a ProviderId read from a config can be
        /// passed straight back to GetById. The default string comparer is case-sensitive, so
        /// "gmail" finds nothing while "Gmail" does. Lookups hand back the stored instance itself
        /// rather than a new object.
        /// </summary>
        private static readonly Dictionary<string, ImapProviderConfig> _providers =
            new Dictionary<string, ImapProviderConfig>
            {
                {
                    "Gmail", new ImapProviderConfig
                    {
                        ProviderId           = "Gmail",
                        DisplayName          = "Gmail",
                        ImapHost             = "imap.gmail.com",
                        Port                 = 993,
                        UseSsl               = true,
                        RequiresAppPassword  = true,
                        AppPasswordHint      = "Gmail requires an App Password if 2-Step Verification is enabled. " +
                                               "Go to: Google Account → Security → App Passwords → Mail → Windows Computer.",
                        EnableImapHint       = "Enable IMAP in Gmail: Settings → See all settings → Forwarding and POP/IMAP → Enable IMAP → Save."
                    }
                },
                {
                    "GoogleWorkspace", new ImapProviderConfig
                    {
                        ProviderId           = "GoogleWorkspace",
                        DisplayName          = "Google Workspace",
                        ImapHost             = "imap.gmail.com",
                        Port                 = 993,
                        UseSsl               = true,
                        RequiresAppPassword  = true,
                        AppPasswordHint      = "Same as Gmail — use App Password if 2FA is enabled."
                    }
                },
                {
                    "Webde", new ImapProviderConfig
                    {
                        ProviderId           = "Webde",
                        DisplayName          = "Web.de",
                        ImapHost             = "imap.web.de",
                        Port                 = 993,
                        UseSsl               = true,
                        EnableImapHint       = "Web.de: Same as GMX — Settings → Email → POP3 & IMAP → Activate IMAP."
                    }
                },
                {
                    "163", new ImapProviderConfig
                    {
                        ProviderId           = "163",
                        DisplayName          = "163.com (NetEase)",
                        ImapHost             = "imap.163.com",
                        Port                 = 993,
                        UseSsl               = true,
                        RequiresAppPassword  = true,
                        AppPasswordHint      = "163.com: Settings → POP3/SMTP/IMAP → Enable IMAP → Generate client authorization password.",
                        EnableImapHint       = "163.com: Settings → POP3/SMTP/IMAP → Enable IMAP."
                    }
                },
                {
                    "126", new ImapProviderConfig
                    {
                        ProviderId           = "126",
                        DisplayName          = "126.com (NetEase)",
                        ImapHost             = "imap.126.com",
                        Port                 = 993,
                        UseSsl               = true,
                        RequiresAppPassword  = true,
                        AppPasswordHint      = "126.com: Same as 163.com procedure."
                    }
                },
                {
                    "Naver", new ImapProviderConfig
                    {
                        ProviderId           = "Naver",
                        DisplayName          = "Naver Mail",
                        ImapHost             = "imap.naver.com",
                        Port                 = 993,
                        UseSsl               = true,
                        RequiresAppPassword  = true,
                        AppPasswordHint      = "Naver: Settings → IMAP/SMTP → Use app password.",
                        EnableImapHint       = "Naver: Settings → IMAP/SMTP settings → Use IMAP/SMTP → Save."
                    }
                },
                {
                    "Mailcom", new ImapProviderConfig
                    {
                        ProviderId           = "Mailcom",
                        DisplayName          = "Mail.com",
                        ImapHost             = "imap.mail.com",
                        Port                 = 993,
                        UseSsl               = true
                    }
                },
                {
                    "Yahoo", new ImapProviderConfig
                    {
                        ProviderId           = "Yahoo",
                        DisplayName          = "Yahoo Mail",
                        ImapHost             = "imap.mail.yahoo.com",
                        Port                 = 993,
                        UseSsl               = true,
                        RequiresAppPassword  = true,
                        AppPasswordHint      = "Yahoo: Account Info → Account security → Generate app password."
                    }
                },
                {
                    "Office365", new ImapProviderConfig
                    {
                        ProviderId           = "Office365",
                        DisplayName          = "Microsoft 365",
                        ImapHost             = "outlook.office365.com",
                        Port                 = 993,
                        UseSsl               = true
                    }
                }
            };

        /// <summary>
        /// Keys are lowercase because DetectFromEmail lowercases the domain before the lookup. Only
        /// these two domains map directly; other providers are reached through the heuristics in
        /// DetectFromEmail or by id.
        /// </summary>
        private static readonly Dictionary<string, string> _domainMap = new Dictionary<string, string>
        {
            { "gmail.com",    "Gmail" },
            { "googlemail.com","Gmail" }
        };

        /// <summary>
        /// Returns the catalog entry for an exact, case-sensitive id, or null when the id is blank
        /// or unknown.
        /// </summary>
        public static ImapProviderConfig GetById(string providerId)
        {
            // Dictionary.TryGetValue throws on a null key, so blank input is turned away here and
            // returns null instead.
            if (string.IsNullOrWhiteSpace(providerId)) return null;
            // On a miss, TryGetValue sets cfg to its default of null, which then becomes the
            // return value.
            _providers.TryGetValue(providerId, out var cfg);
            return cfg;
        }

        /// <summary>
        /// Maps an address to a provider in three steps: an exact domain match, then the Yahoo
        /// prefix rule, then the Office365 suffix rule. It returns null when none of them matches.
        /// </summary>
        public static ImapProviderConfig DetectFromEmail(string email)
        {
            // An address without "@" has no domain part, and indexing the split result below would
            // fail on it.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@")) return null;
            var domain = email.Split('@')[1].ToLowerInvariant().Trim();

            // A direct hit goes through GetById, so the result is the same shared catalog entry.
            if (_domainMap.TryGetValue(domain, out var providerId))
                return GetById(providerId);

            // Heuristic fallbacks
            if (domain.StartsWith("yahoo.")) return GetById("Yahoo");
            // Matches tenant domains such as "contoso.onmicrosoft.com". Because the leading dot is
            // required, a bare "onmicrosoft.com" does not match.
            if (domain.EndsWith(".onmicrosoft.com")) return GetById("Office365");

            // Domains of other listed providers, such as "web.de" or "163.com", fall through to
            // here and yield null.
            return null;
        }

        /// <summary>
        /// Returns the dictionary's live value collection rather than a copy.
        /// </summary>
        public static IEnumerable<ImapProviderConfig> GetAll() => _providers.Values;
    }
}
