using System.Collections.Specialized;
using System.Reflection;

namespace LanlaNia.BackupRestore {

  /// <summary>The backup configuration.</summary>
  public sealed class BackupSettings: Settings {

    /// <summary>The default constructor.</summary>
    public BackupSettings() {
      // Backups are tab-delimited with double quotes. Control characters are stripped rather than
      // making reading or writing fail.
      CsvSettings.ColumnDelimiter = '\t';
      CsvSettings.QuoteChar = '\"';
      CsvSettings.RemoveControlChars = true;

      Folder = "";
    }

    /// <summary>
    /// The folder name for the backup.
    /// </summary>
    public string Folder { get; set; }

    /// <summary>Flags specifying output options for the debug purposes.</summary>
    public Backup.DebugFlags DebugFlags { set; get; }

    /// <summary>Loads the configuration set in the .config file.</summary>
    /// <param name="c">The configuration.</param>
    public override void LoadConfiguration(NameValueCollection c) {
      // The base settings load first; only the backup-specific keys are handled here.
      base.LoadConfiguration(c);

      string f= c["folder"];
      // A missing or empty "folder" key keeps the current value rather than clearing it.
      if(!string.IsNullOrEmpty(f))
        Folder= f;
    }

    /// <summary>Creates a REST API client.</summary>
    public override REST.API CreateClient() {
      REST.API api=base.CreateClient();
      // Identifies the client by the three-part assembly version, for example "tdbackup/2.1.0".
      api.Client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("tdbackup",
        typeof(Backup).GetTypeInfo().Assembly.GetName().Version.ToString(3)));
      return api;
    }
  }
}
