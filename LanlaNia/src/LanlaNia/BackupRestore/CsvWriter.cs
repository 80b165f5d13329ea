using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanlaNia.BackupRestore {

  /// <summary>
  /// Represents the record writer that saves provided data in the CSV file
  /// using the specified format.
  /// </summary>
  public class CsvWriter: IDisposable {

    TextWriter writer;
    /// <summary>
    /// True until the first value of a record, so no delimiter is written before it.
    /// </summary>
    bool firstColumn;
    readonly IFormatProvider formatProvider;
    readonly char delimiter;
    readonly char quoteChar;
    readonly LineBreakForm lineBreakForm;
    readonly bool removeControlChars;
    readonly string doubleQuote;
    readonly string newLine;
    readonly char[] delimiters;

    /// <summary>Constructs the CSV writer.</summary>
    /// <param name="writer">The writer.</param>
    /// <param name="settings">The CSV settings.</param>
    /// <param name="formatProvider">The format provider used for formatting numbers and dates.</param>
    public CsvWriter(TextWriter writer, CsvSettings settings= null, IFormatProvider formatProvider= null) {
      settings??= CsvSettings.Default;
      formatProvider??= writer.FormatProvider;

      this.writer= writer;
      this.formatProvider= formatProvider;
      this.firstColumn= true;
      // Unlike the reader, the writer always needs a concrete quote and defaults to ".
      this.quoteChar= settings.QuoteChar!='\0' ? settings.QuoteChar : '\"';
      this.delimiter= settings.ColumnDelimiter;
      this.doubleQuote= new string(quoteChar, 2);
      this.lineBreakForm= settings.LineBreakForm;
      this.newLine= LineBreaks.GetLineBreak(lineBreakForm);
      this.removeControlChars= settings.RemoveControlChars;

      if(this.delimiter=='\0') {
        // An unset delimiter takes the culture's list separator when it is a single character.
        // Otherwise it falls back to the invariant one.
        this.delimiter= CultureInfo.InvariantCulture.TextInfo.ListSeparator[0];

        if(formatProvider is CultureInfo ci) {
          string ls= ci.TextInfo.ListSeparator;
          if(ls.Length==1)
            this.delimiter= ls[0];
        }
      }

      var lineBreakChars= LineBreaks.GetLineBreakChars();
      // Any of these characters in a value forces quoting. Example: delimiter ',' and quote '"'
      // give six characters with the four line breaks.
      this.delimiters= new char[2+lineBreakChars.Length];
      this.delimiters[0]= this.delimiter;
      this.delimiters[1]= this.quoteChar;
      lineBreakChars.CopyTo(this.delimiters, 2);
    }

    /// <summary>Constructs the CSV writer for the specified stream.</summary>
    /// <param name="stream">The stream.</param>
    /// <param name="settings">The CSV settings.</param>
    /// <param name="formatProvider">The format provider used for formatting numbers and dates.</param>
    public CsvWriter(Stream stream, CsvSettings settings= null, IFormatProvider formatProvider= null)
      : this(new StreamWriter(stream, (settings??CsvSettings.Default).Encoding??Encoding.UTF8), settings, formatProvider) {
    }

    /// <summary>Constructs the CSV writer for the specified file.</summary>
    /// <param name="path">The file name.</param>
    /// <param name="settings">The CSV settings.</param>
    /// <param name="formatProvider">The format provider used for formatting numbers and dates.</param>
    public CsvWriter(string path, CsvSettings settings= null, IFormatProvider formatProvider= null)
      : this(File.Create(path), settings, formatProvider) {
    }

    /// <inheritdoc/>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>Disposes all the resources owned by this object.</summary>
    protected virtual void Dispose(bool disposing) {
      if(disposing) {
        writer.Dispose();
      }
    }

    public void Write(string value) {
      if(writer==null)
        throw new ObjectDisposedException("Can not access closed CsvWriter");

      // Null values still take their column slot, so they are written as an empty field.
      if(!firstColumn)
        writer.Write(delimiter);

      firstColumn= false;

      if(value!=null) {
        if(removeControlChars) {
          StringBuilder sb= new StringBuilder(value);
          for(int i= 0; i<sb.Length; i++) {
            var c= sb[i];
            // The index steps back after each removal so the shifted next character is still
            // checked.
            if(char.IsControl(c) && !char.IsWhiteSpace(c))
              sb.Remove(i--, 1);
          }

          if(sb.Length!=value.Length)
            value= sb.ToString();
        }

        bool escape= false;
        // Leading or trailing spaces and tabs are quoted too, because the reader trims them from
        // unquoted values.
        if(value.IndexOfAny(delimiters)!=-1 || value.Trim(' ', '\t').Length!=value.Length) {
          escape= true;
          writer.Write(quoteChar);
          // Quotes are doubled and line breaks unified only for quoted values. Unquoted values
          // contain neither.
          value= value.Replace(quoteChar.ToString(), doubleQuote);
          value= LineBreaks.Normalize(value, lineBreakForm);
        }

        writer.Write(value);

        if(escape)
          writer.Write(quoteChar);
      }
    }

    public void Write(DateTime dt) {
      // Midnight values are written as a short date only. Values on day 0001-01-01 are written as
      // a time only, with its seconds.
      if(dt.TimeOfDay.Ticks==0L)
        Write(dt.ToString("d", formatProvider));
      else if(dt.Date.Ticks==0L)
        Write(dt.ToString("T", formatProvider));
      else
        Write(dt.ToString(formatProvider));
    }

    public void Write(DateTimeOffset dt) {
      // Offsets are converted to local time, so the offset itself is not written.
      Write(dt.LocalDateTime.ToString(formatProvider));
    }

    public void Write(object value) {
      if(value is DateTime)
        Write((DateTime)value);
      else if(value is DateTimeOffset)
        Write((DateTimeOffset)value);
      else
        Write(Convert.ToString(value, formatProvider));
    }

    /// <summary>Writes a number of values and ends the CSV record.</summary>
    /// <param name="columns">Values to write.</param>
    /// <exception cref="IOException"/>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="ArgumentNullException"/>
    public void WriteRecord(IEnumerable columns) {
      foreach(object value in columns)
        Write(value);

      EndRecord();
    }

    /// <summary>Writes a number of values and ends the CSV record.</summary>
    /// <param name="columns">Values to write.</param>
    /// <exception cref="IOException"/>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="ArgumentNullException"/>
    public void WriteRecord(params object[] columns) {
      WriteRecord((IEnumerable)columns);
    }

    /// <summary>Writes the values of the array as a new CSV record.</summary>
    /// <param name="values">An array with values to write.</param>
    /// <param name="index">The array index to start writing from</param>
    /// <param name="count">The number of elements to write.</param>
    /// <exception cref="IOException"/>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="ArgumentNullException"/>
    public void WriteRecord(object[] values, int index, int count) {
      WriteRecord((IEnumerable)new ArraySegment<object>(values, index, count));
    }

    /// <summary>Ends the CSV record.</summary>
    /// <exception cref="IOException"/>
    /// <exception cref="ObjectDisposedException"/>
    /// <remarks>A CSV record must be ended explicitly for every row of data.</remarks>
    public void EndRecord() {
      // Resets so the next value starts a new record without a leading delimiter.
      writer.Write(newLine);
      firstColumn= true;
    }
  }
}
