/*
 * Extends the shared settings with restore options read from configuration: the file to restore
 * and an upload batch size. It also adds a "tdrestore" user agent token carrying this assembly's
 * three-part version to the HTTP client.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;

namespace LanlaNia.BackupRestore
{
    public sealed class RestoreSettings : Settings
    {
        public override void LoadConfiguration(NameValueCollection conf)
        {
            base.LoadConfiguration(conf);

            string val = conf["file"];
            if (!String.IsNullOrEmpty(val))
                File = val;

            val = conf["uploadBatchSize"];
            // The value is in kilobytes, so "500" becomes 512000 bytes; NumberStyles.None rejects
            // signs, spaces and separators, and zero or unparsable input keeps the current value.
            if (Int32.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out int s) && s > 0)
                UploadBatchSize = s * 1024;
        }

        public override REST.API CreateClient()
        {
            REST.API api = base.CreateClient();

            // Runs after base.CreateClient, so the client already has its URI, credentials and
            // timeout when the token is appended.
            api.Client.DefaultRequestHeaders.UserAgent
                .Add(new ProductInfoHeaderValue("tdrestore", typeof(Restore).GetTypeInfo().Assembly.GetName().Version.ToString(3)));

            return api;
        }

        public string File { get; set; } = String.Empty;
        /// <summary>
        /// Default is 99000 kilobytes, held in bytes.
        /// </summary>
        public int UploadBatchSize { get; set; } = 99000 * 1024;
    }
}
