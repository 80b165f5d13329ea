namespace LanlaNia.BackupRestore {

  /// <summary>The exception thrown when an invalid character is found in CSV data.</summary>
  public class FileFormatException: System.FormatException {

    /// <summary>Constructs the exception for the specified invalid character.</summary>
    /// <param name="ch">The invalid character.</param>
    public FileFormatException(char ch)
      : base(string.Format("Invalid character U+{0:X4} found in CSV file", System.Convert.ToInt32(ch))) {
    }
  }
}
