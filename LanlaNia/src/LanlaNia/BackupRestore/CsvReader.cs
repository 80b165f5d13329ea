using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanlaNia.BackupRestore {

  /// <summary>Represents the reader that parses CSV data.</summary>
  public class CsvReader: IDisposable {

    TextReader reader;
    char delimiter;
    char quoteChar;
    /// <summary>
    /// Embedded line breaks inside quoted values are rebuilt with the configured form.
    /// </summary>
    readonly string lineBreak;
    readonly bool removeControlChars;
    /// <summary>
    /// Field buffers are reused across records. count is the number filled in the current record.
    /// </summary>
    List<StringBuilder> values;
    int count;

    /// <summary>Constructs the CSV reader.</summary>
    /// <param name="reader">The data reader.</param>
    /// <param name="settings">The data settings.</param>
    public CsvReader(TextReader reader, CsvSettings settings= null) {
      // With Default both delimiter and quote are '\0', which means they are detected from the
      // data.
      settings??= CsvSettings.Default;
      this.reader= reader;
      this.values= new List<StringBuilder>();
      this.quoteChar= settings.QuoteChar;
      this.delimiter= settings.ColumnDelimiter;
      this.lineBreak= LineBreaks.GetLineBreak(settings.LineBreakForm);
      this.removeControlChars= settings.RemoveControlChars;
    }

    /// <summary>Constructs the CSV reader for the specified file.</summary>
    /// <param name="path">The path to the CSV file.</param>
    /// <param name="settings">The data settings.</param>
    public CsvReader(string path, CsvSettings settings= null): this(File.OpenRead(path), settings) {
    }

    /// <summary>Constructs the CSV reader using the specified stream.</summary>
    /// <param name="stream">The data stream.</param>
    /// <param name="settings">The data settings.</param>
    public CsvReader(Stream stream, CsvSettings settings= null)
      : this(new StreamReader(stream, (settings??CsvSettings.Default).Encoding??Encoding.UTF8, true), settings) {
    }

    /// <inheritdoc/>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>Disposes all the resources owned by this object.</summary>
    protected virtual void Dispose(bool disposing) {
      if(disposing) {
        reader?.Dispose();
        reader= null;
      }
    }

    #region Reading

    /// <summary>Gets the value of the current record by the column index.</summary>
    /// <param name="index">The column index. </param>
    public string this[int index] {
      get {
        return values[index].ToString();
      }
    }

    /// <summary>Returns the data from the current CSV record as an array of strings.</summary>
    /// <returns>The current record data.</returns>
    /// <remarks>The <see cref="Read"/> method must be called before calling this method.</remarks>
    public string[] GetRecord() {
      string[] data= new string[count];
      for(int i= 0; i<data.Length; i++)
        data[i]= values[i].ToString();
      return data;
    }

    /// <summary>Reads data from the CSV file.</summary>
    /// <returns><c>true</c> if the data has been read; otherwise <c>false</c>.</returns>
    /// <exception cref="ObjectDisposedException"/>
    /// <remarks>The <see cref="Dispose()"/> method must be called after operating with the data.</remarks>
    public bool Read() {
      if(reader==null)
        throw new ObjectDisposedException("Can not access closed CsvReader");

      // Starting a new record reuses the existing buffers from index 0.
      count= 0;

      char ch;

      // Blank lines between records are skipped entirely.
      do {
        ch= ReadChar();
      }
      while(IsEOL(ch));

      if(IsEOF(ch))
        return false;

      for(; ; ) {
        StringBuilder f= AddField();
        ch= SkipBlanks(ch);

        if(IsQuoteChar(ch)) {
          // NOTE: any char can be the quote char if QuoteChar is not specified
          quoteChar= ch;

          while(!IsEOF(ch= ReadChar())) {
            if(IsEOL(ch))
              f.Append(lineBreak);
            else {
              if(IsQuoteChar(ch)) {
                ch= ReadChar();
                // A closing quote ends the field only when followed by a delimiter, line break or
                // end of data.
                if(IsColumnBreak(ch))
                  break;
                else if(!IsQuoteChar(ch))
                  f.Append(quoteChar);
              }

              f.Append(ch);
            }
          }
        }
        else {
          int length= -1;

          while(!IsColumnBreak(ch)) {
            // Records where the current run of trailing spaces or tabs starts, so they are trimmed
            // from unquoted values. A non-blank character resets it to -1.
            length= IsBlank(ch) ? length<0 ? f.Length : length : -1;
            f.Append(ch);
            ch= ReadChar();
          }

          if(length>=0)
            f.Length= length;
        }

        if(IsDelimiter(ch= SkipBlanks(ch))) {
          // An unset delimiter is fixed by the first one found.
          delimiter= ch;

          // NOTE: add the last empty column
          if(IsEOL(ch= ReadChar()) || IsEOF(ch))
            AddField();
        }

        // Otherwise the character after the delimiter starts the next field.
        if(IsEOF(ch) || IsEOL(ch))
          break;
      }

      return true;
    }
    #endregion

    #region Implementation

    /// <summary>Takes the next character from the data reader no matter if this is any value of colum delimiter or an escape character.</summary>
    char ReadChar() {
      int charCode;

      char ch;
      for(; ; ) {
        // '\0' marks end of data. A real NUL in the input is never returned, because it is dropped
        // or rejected below as a control character.
        if((charCode= reader.Read())==-1)
          return '\0';

        ch= Convert.ToChar(charCode);

        if(LineBreaks.IsEOL(ch)) {
          // CR, LF, CRLF, LS and PS are all reduced to a single '\n', so the parser only checks
          // for '\n'.
          if(ch=='\r' && reader.Peek()=='\n')
            reader.Read();
          ch= '\n';
        }

        if(!char.IsControl(ch))
          break;

        // Whitespace controls such as tab pass through. Other controls are skipped or throw,
        // depending on RemoveControlChars.
        if(!char.IsWhiteSpace(ch)) {
          if(removeControlChars)
            continue;
          else
            throw new FileFormatException(ch);
        }

        break;
      }

      return ch;
    }

    /// <summary>Skip the following spaces and tabs.</summary>
    char SkipBlanks(char ch) {
      while(IsBlank(ch))
        ch= ReadChar();

      return ch;
    }

    /// <summary>Initializes the next field.</summary>
    StringBuilder AddField() {
      if(count==values.Count)
        values.Add(new StringBuilder());

      StringBuilder sb= values[count++];
      sb.Length= 0;
      return sb;
    }

    static bool IsEOF(char c) {
      return c=='\0';
    }

    static bool IsEOL(char c) {
      return c=='\n';
    }

    /// <summary>Checks if the given character is the "blank" character i.e. space or tab.</summary>
    /// <param name="c">The character to check.</param>
    bool IsBlank(char c) {
      // A tab that is the delimiter is not treated as blank, so tab-delimited empty fields
      // survive.
      return !IsDelimiter(c) && (c==' ' || c=='\t');
    }

    /// <summary>Checks if the given character is the quote character i.e. quote or double-quote.</summary>
    /// <param name="c">The character to check.</param>
    bool IsQuoteChar(char c) {
      // Without a configured quote, both ' and " are accepted.
      return c!='\0' && (c==quoteChar || (quoteChar=='\0' && (c=='\"' || c=='\'')));
    }

    /// <summary>Checks if the given character is a delimiter i.e. comma, semicolon, TAB or pipe.</summary>
    /// <param name="c">The character to check.</param>
    bool IsDelimiter(char c) {
      // Without a configured delimiter, comma, semicolon, tab and pipe are accepted.
      return c!='\0' && (c==delimiter || (delimiter=='\0' && (c==','||c==';'||c=='\t'||c=='|')));
    }

    /// <summary>
    /// Checks whether the specified character is the EOF, EOL or a delimiter
    /// and thus indicates the end of the column.
    /// </summary>
    /// <param name="c">The character to check.</param>
    bool IsColumnBreak(char c) {
      return IsEOF(c) || IsEOL(c) || IsDelimiter(c);
    }
    #endregion
  }
}
