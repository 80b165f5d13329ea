/*
 * Static helpers for the backup and restore code: a version banner from assembly attributes,
 * best-effort file deletion, swapping a data file into place with a revert on IO failure, file
 * name sanitising and MIME lookups, picking a download file name from HTTP headers, and turning
 * CSV text into typed values by REST.ColumnType. The only shared state is the cached set of
 * invalid file name characters.
 */
using MimeTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;

namespace LanlaNia.BackupRestore
{
    public static class Utilities
    {
        public static string GetBanner(Type type)
        {
            Assembly a = type.GetTypeInfo().Assembly;
            return a.GetCustomAttribute<AssemblyTitleAttribute>().Title +
                " v" + a.GetName().Version.ToString(3) + " | " + a.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
        }

        /// <summary>
        /// Read once and reused by ReplaceInvalidFileNameChars; the set depends on the platform.
        /// </summary>
        private static char[] _invalidFileNameChars = Path.GetInvalidFileNameChars();

        public static void DeleteFiles(IEnumerable<string?> filenames)
        {
            // Null names are skipped and every exception is swallowed, so one undeletable file
            // neither stops the rest nor reaches the caller.
            foreach (string? filename in filenames)
                try
                {
                    if (filename is { })
                        if (File.Exists(filename))
                            File.Delete(filename);
                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception)
#pragma warning restore CA1031 // Do not catch general exception types
                { }
        }

        public static void DeleteFiles(params string?[] filenames)
        {
            // The cast selects the IEnumerable overload; passing the array directly would bind
            // back to this params overload and recurse.
            DeleteFiles((IEnumerable<string?>)filenames);
        }

        public static void ReplaceDataFile(string replacement, string target)
        {
            if (File.Exists(target))
            {
                // The backup gets a 32-hex-digit GUID name with a .csv extension in the target's
                // directory.
                string replacementbackup = Path.Combine(Path.GetDirectoryName(target), Guid.NewGuid().ToString("N") + ".csv");
                // Only IOException triggers the revert below; other exception types propagate
                // without it.
                try
                {
                    // Creates the backup file beforehand; File.Replace overwrites it with the old
                    // target.
                    using (File.OpenWrite(replacementbackup)) { }
                    // Move file into place
                    File.Replace(replacement, target, replacementbackup);
                    // Delete files
                    DeleteFiles(replacementbackup, replacement);
                }
                catch (IOException)
                {
                    // revert replacement: only a target moved away to the backup name is put
                    // back; an intact target is kept and the unused backup file deleted.
                    if (File.Exists(target))
                        DeleteFiles(replacementbackup);
                    else
                        File.Move(replacementbackup, target);
                    // Rethrows so the caller still sees the original IO error.
                    throw;
                }
            }
            else File.Move(replacement, target);
        }

        public static string ReplaceInvalidFileNameChars(string path)
        {
            // Works on a copy of the characters and keeps the length, replacing each invalid one
            // with '_'. Directory separators count as invalid, so a full path such as "a/b"
            // becomes the single name "a_b".
            char[] newpath = path.ToCharArray();
            for (int i = 0; i < newpath.Length; i++)
                if (Array.IndexOf(_invalidFileNameChars, newpath[i]) >= 0)
                    newpath[i] = '_';
            return new string(newpath);
        }

        public static string GetMimeType(string filename)
        {
            // Path.GetExtension keeps the leading dot, which is what the lookup receives.
            return MimeTypeMap.GetMimeType(Path.GetExtension(filename));
        }

        public static string GetExtensionFromMime(string? mime)
        {
            // A missing Content-Type is treated as "application/octet-stream".
            return MimeTypeMap.GetExtension(mime ?? "application/octet-stream", false);
        }

        [return: NotNull]
        public static string GetResponseFileName(Uri requestUri, HttpContentHeaders httpContentHeaders)
        {
            string? filename = null;
            if (httpContentHeaders.ContentDisposition is { })
            {
                // filename* is tried first; the quoted filename is used only when it is absent.
                filename = httpContentHeaders.ContentDisposition.FileNameStar;
                if (filename is null)
                {
                    filename = httpContentHeaders.ContentDisposition.FileName;
                    // Quotes are stripped and percent-escapes decoded only when the name is longer
                    // than two characters and quoted at both ends; an unquoted name is kept
                    // unchanged.
                    if (filename is { } && filename.Length > 2 && filename[0] == '"' && filename[filename.Length - 1] == '"')
                        filename = Uri.UnescapeDataString(filename.Substring(1, filename.Length - 2));
                }
            }

            // Only a name derived from the URL gets its extension replaced; names from
            // Content-Disposition keep their own.
            if (filename is null)
            {
                filename = "file";
                string[] parts = requestUri.Segments;
                if (parts.Length > 0)
                {
                    string file = parts[parts.Length - 1];
                    // A last segment ending in '/' means the URL names a directory, so the default
                    // "file" stays; a request ending "/files/report" with a Content-Type whose
                    // extension is .csv yields "report.csv".
                    if (file.Length > 0 && file[file.Length - 1] != '/')
                        filename = Uri.UnescapeDataString(file);
                }
                filename = Path.ChangeExtension(filename, GetExtensionFromMime(httpContentHeaders.ContentType?.MediaType));
            }

            return filename;
        }

        public static bool TryParseCsvData(REST.ColumnType valuetype, string data, CultureInfo culture, out object? value)
        {
            value = null;
            // An empty cell counts as a successful parse with a null value, whatever the column
            // type.
            if (String.IsNullOrEmpty(data))
                return true;

            switch (valuetype)
            {
                case REST.ColumnType.Checkbox:
                    // Matching ignores case, so "yes", "Y" and "1" all give true; any other text
                    // falls through to a false result.
                    switch (data.ToUpperInvariant())
                    {
                        case "NO" or "FALSE" or "0" or "N":
                            value = false;
                            return true;
                        case "YES" or "TRUE" or "1" or "Y":
                            value = true;
                            return true;
                    }
                    break;
                case REST.ColumnType.Date:
                    if (DateTimeOffset.TryParse(data, culture, DateTimeStyles.None, out DateTimeOffset date))
                    {
                        // Keeps only the calendar date as a DateTime at midnight, dropping the
                        // time and offset.
                        value = date.Date;
                        return true;
                    }
                    break;
                case REST.ColumnType.Time:
                    if (DateTimeOffset.TryParse(data, culture, DateTimeStyles.None, out DateTimeOffset time))
                    {
                        value = time.TimeOfDay;
                        return true;
                    }
                    break;
                case REST.ColumnType.Timestamp:
                    if (DateTimeOffset.TryParse(data, culture, DateTimeStyles.None, out DateTimeOffset timestamp))
                    {
                        // Text without an offset is read as local time, since DateTimeStyles.None
                        // is used.
                        value = timestamp;
                        return true;
                    }
                    break;
                case REST.ColumnType.Duration:
                    // This overload parses with the current culture, not the culture argument, and
                    // stores the result back as text in the constant format: "1:30" becomes
                    // "01:30:00".
                    if (TimeSpan.TryParse(data, out TimeSpan duration))
                    {
                        value = duration.ToString();
                        return true;
                    }
                    break;
                case REST.ColumnType.Numeric:
                    // NumberStyles.Number allows group separators, a decimal point, a leading or
                    // trailing sign and surrounding spaces as the culture defines them, so in a
                    // German culture "1.234,5" gives 1234.5.
                    if (Decimal.TryParse(data, NumberStyles.Number, culture, out decimal number))
                    {
                        value = number;
                        return true;
                    }
                    break;
                default:
                    // Column types without a conversion above pass the text through unchanged.
                    value = data;
                    return true;
            }

            return false;
        }
    }
}
