using System.Text;

namespace LanlaNia.BackupRestore {

  /// <summary>
  /// Specifies CSV format settings.
  /// </summary>
  public class CsvSettings {

    /// <summary>
    /// Default settings.
    /// </summary>
    public static readonly CsvSettings Default= new CsvSettings();

    /// <summary>Constructs the CSV settings object with the default data encoding.</summary>
    public CsvSettings() {
      Encoding= Encoding.UTF8;
    }

    /// <summary>
    /// The column delimiter used in reader (the provided char is used) and writer (optional).
    /// </summary>
    public char ColumnDelimiter;
    /// <summary>
    /// The character used for quoting the data that contains a delimiter, a quote or a line break.
    /// </summary>
    public char QuoteChar;

    /// <summary>
    /// The line break to use. This property is used by the data writer to break lines.
    /// Besides CRLF which is the default value, all common line breaks are recognized by data reader:
    /// LF, CR, LS and PS.
    /// </summary>
    public LineBreakForm LineBreakForm;

    /// <summary>The data file encoding.</summary>
    public Encoding Encoding;

    /// <summary>
    /// Strips control characters.
    /// </summary>
    public bool RemoveControlChars;
  }

}
