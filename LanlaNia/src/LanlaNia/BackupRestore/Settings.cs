/*
 * Holds the connection, CSV format, culture and table selection options that a derived settings
 * class fills from a key/value configuration with LoadConfiguration, then turns into a REST client
 * with CreateClient. The API URL always passes through TryParseApiUrl, both in the Uri setter and
 * for the "url" key, so the stored Uri has an absolute ".../api/v2/<id>/" form that GetDBId can
 * read the id back from. The constructor sets CSV defaults of UTF-8, CRLF, tab delimiter and
 * double quote, and LoadConfiguration overrides only keys that are present and non-empty.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaNia.BackupRestore
{
    public abstract class Settings
    {
        protected Settings()
        {
            Progress = new Progress();
            CsvSettings = new CsvSettings { Encoding = Encoding.UTF8, LineBreakForm = LineBreakForm.CRLF, ColumnDelimiter = '\t', QuoteChar = '\"' };
        }

        public Uri Uri
        {
            get => uri;
            // Throws ArgumentException for null, relative or unmatched URLs; on success it stores
            // the normalised URI built by TryParseApiUrl, not the value passed in.
            set => uri = value == null || !value.IsAbsoluteUri || !TryParseApiUrl(value.ToString(), out Uri u) ? throw new ArgumentException() : u;
        }

        private Uri uri;

        public string GetDBId()
        {
            string path = Uri.AbsolutePath;
            // Adding 8 skips the length of "/api/v2/"; for a path ending "/api/v2/123-4/", start
            // points at "1" and end at the next slash, giving "123-4". This relies on the
            // normalised form ending in a slash after the id.
            int start = path.IndexOf("/api/v2/") + 8;
            int end = path.IndexOf('/', start + 1);
            return path.Substring(start, end - start);
        }

        public string User { get; set; } = String.Empty;

        public string Password { get; set; } = String.Empty;

        public virtual REST.API CreateClient()
        {
            // The returned client carries the fixed Timeout; derived classes add to it after this
            // call.
            return new REST.API(Uri, User, Password)
            {
                Client = { Timeout = Timeout }
            };
        }

        public static bool TryParseApiUrl(string url, [NotNullWhen(true)]  out Uri? uri)
        {
            uri = null;
            // The id is a digit run, optionally followed by a dash and one digit, preceded by the
            // start of the string, "/db/", "/api/" or "/api/v2/", and followed by a slash or the
            // end; case is ignored. When the match starts at position 0, as for a bare id such as
            // "42", the built-in default host prefix is used; otherwise everything before the
            // marker is kept and "/api/v2/<id>/" is appended, so any trailing path is dropped.
            Match match = Regex.Match(url, @"(^|/db/|/api/|/api/v2/)(\d+(?:-\d)?)(?:/.*|$)", RegexOptions.IgnoreCase);
            return match.Success && match.Groups.Count == 3 &&
                   Uri.TryCreate((match.Groups[1].Index == 0 ? "https://www.lanlania.net/secure" : url.Substring(0, match.Groups[1].Index)) + "/api/v2/" + match.Groups[2].Value + '/', UriKind.Absolute, out uri);
        }

        public TimeSpan Timeout => timeout;
        /// <summary>
        /// 1200 seconds is 20 minutes; there is no setter, so every client gets this value.
        /// </summary>
        private TimeSpan timeout = TimeSpan.FromSeconds(1200);

        public CsvSettings CsvSettings { get; private set; }

        public static bool TryParseEncoding(string name, [NotNullWhen(true)] out Encoding? encoding)
        {
            encoding = null;
            if (!String.IsNullOrEmpty(name))
                try
                {
                    // Unknown names make GetEncoding throw; the catch turns that into a false
                    // result with a null encoding.
                    encoding = Encoding.GetEncoding(name);
                    return true;
                }
                catch { }

            return false;
        }

        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        public static bool TryParseCulture(string? name, [NotNullWhen(true)] out CultureInfo? culture)
        {
            culture = null;
            if (!String.IsNullOrEmpty(name))
                try
                {
                    // As with encodings, any exception for an unknown culture name becomes false
                    // with a null culture.
                    culture = CultureInfo.GetCultureInfo(name);
                    return true;
                }
                catch { }
            return false;
        }

        public Progress Progress { get; }

        public bool Verbose { get; set; }

        public bool BreakOnFirstError { get; set; }

        public string[] Tables { get; set; } = Array.Empty<string>();

        public string[] ExcludeTables { get; set; } = Array.Empty<string>();

        public virtual void LoadConfiguration(NameValueCollection conf)
        {
            // Each key below is applied only when present and non-empty, and an invalid value
            // throws SettingsErrorException naming the key.
            string val = conf["url"];
            if (!String.IsNullOrEmpty(val))
            {
                if (!TryParseApiUrl(val, out Uri u))
                    throw new SettingsErrorException("url: invalid value");

                Uri = u;
            }

            val = conf["user"];
            if (!String.IsNullOrEmpty(val))
                User = val;

            val = conf["password"];
            if (!String.IsNullOrEmpty(val))
                Password = val;

            val = conf["encoding"];
            if (!String.IsNullOrEmpty(val))
            {
                if (!TryParseEncoding(val, out Encoding enc))
                    throw new SettingsErrorException("encoding: invalid value '" + val + "'");

                CsvSettings.Encoding = enc;
            }

            val = conf["linebreak"];
            if (!String.IsNullOrEmpty(val))
            {
                // This overload of Enum.TryParse matches names case-sensitively and also accepts
                // numeric strings.
                if (!Enum.TryParse(val, out LineBreakForm linebreakform))
                    throw new SettingsErrorException("linebreak: expected CR, LF or CRLF");

                CsvSettings.LineBreakForm = linebreakform;
            }

            val = conf["delimiter"];
            // "tab" in any case stands for the tab character, which is awkward to write in a
            // configuration value; any other single character is used as is.
            if (!String.IsNullOrEmpty(val))
                if (val.Equals("tab", StringComparison.OrdinalIgnoreCase))
                    CsvSettings.ColumnDelimiter = '\t';
                else if (val.Length == 1)
                    CsvSettings.ColumnDelimiter = val[0];
                else throw new SettingsErrorException("delimiter: expected single character");

            val = conf["culture"];
            if (!String.IsNullOrEmpty(val))
            {
                if (!TryParseCulture(val, out CultureInfo c))
                    throw new SettingsErrorException("culture: invalid value '" + val + "'");

                Culture = c;
            }

            val = conf["quote"];
            if (!String.IsNullOrEmpty(val))
            {
                if (val.Length != 1)
                    throw new SettingsErrorException("quote: Expected single character");

                CsvSettings.QuoteChar = val[0];
            }

            // Unlike the other keys, this is always assigned: a missing or empty "verbose" resets
            // Verbose to false.
            Verbose = !String.IsNullOrEmpty(conf["verbose"]);

            val = conf["table"];
            // Entries are split on ';' without trimming, so "a; b" keeps the leading space and
            // "a;;b" yields an empty entry.
            if (!String.IsNullOrEmpty(val))
                Tables = val.Split(';');

            val = conf["exclude"];
            if (!String.IsNullOrEmpty(val))
                ExcludeTables = val.Split(';');
        }
    }
}
