using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanlaNia.BackupRestore {

  /// <summary>Contains methods for use with the mapping files.</summary>
  public static class Mapping {

    /// <summary>A database table to CSV file definition.</summary>
    public class Table {

      /// <summary>Constructs a database table to CSV file definition.</summary>
      /// <param name="db">The database table name.</param>
      public Table(string db)
        : this(null, db) {
      }

      /// <summary>Constructs a database table to CSV file definition.</summary>
      /// <param name="file">The CSV file name.</param>
      /// <param name="db">The database table name.</param>
      public Table(string file, string db)
        : this(file, db, new Column[0]) {
      }

      /// <summary>Constructs a database table to CSV file definition.</summary>
      /// <param name="file">The CSV file name.</param>
      /// <param name="db">The database table name.</param>
      /// <param name="columns">The definition of the columns.</param>
      public Table(string file, string db, params Column[] columns) {
        Database= db;
        // With no file name given, the file name is derived from the table name, for example
        // "Orders" gives "Orders.csv".
        File= file??Utilities.ReplaceInvalidFileNameChars(db)+".csv";
        Columns= columns;
      }

      /// <summary>The CSV file name.</summary>
      public string File { get; private set; }

      /// <summary>The database table name.</summary>
      public string Database { get; private set; }

      /// <summary>The definition of the columns.</summary>
      public Column[] Columns { get; set; }

      /// <summary>Reads a single table definition.</summary>
      internal static Table Read(TextReader input, ref int line) {
        string s= ReadLine(input, true, ref line);
        if(s!=null) {
          // A header line has the form "file -> table". An arrow at position 0, meaning no file
          // name, is rejected.
          int i= s.IndexOf("->");
          if(i>0) {
            var t= new Table(s.Substring(0, i).Trim(), s.Substring(i+2).Trim());
            List<Column> cs= new List<Column>();
            Column c;
            // Columns are read until the first empty line or the end of input.
            while((c= Column.Read(input, ref line))!=null)
              cs.Add(c);

            if(cs.Count!=0) {
              t.Columns= cs.ToArray();
              return t;
            }
            else
              throw new InvalidDataException(string.Format("No columns defined for the table at line {0}", line));
          }
          else
            throw new InvalidDataException("Invalid table definition at line "+line);
        }

        return null;
      }

      internal void Write(TextWriter output) {
        // Tables without column definitions are not written at all.
        if(Columns!=null && Columns.Length!=0) {
          output.Write(File);
          output.Write(" -> ");
          output.Write(Database);
          output.WriteLine();

          foreach(Column col in Columns)
            col.Write(output);
        }
      }
    }

    /// <summary>A file columns to database table fields definition.</summary>
    public class Column {

      /// <summary>Constructs a CSV column to database column definition.</summary>
      /// <param name="file">The name of the column in CSV file.</param>
      /// <param name="type">The column type.</param>
      public Column(string file, REST.ColumnType type= REST.ColumnType.Unknown)
        : this(file, file, type) {
      }

      /// <summary>Constructs a CSV column to database column definition.</summary>
      /// <param name="file">The name of the column in CSV file.</param>
      /// <param name="db">The database column name.</param>
      /// <param name="type">The column type.</param>
      public Column(string file, string db, REST.ColumnType type= REST.ColumnType.Unknown) {
        File= file;
        Database= db;
        Type= type;
      }

      /// <summary>The column name in CSV file.</summary>
      public string File { get; private set; }

      /// <summary>The database column name.</summary>
      public string Database { get; private set; }

      /// <summary>The column type.</summary>
      public REST.ColumnType Type { get; internal set; }

      /// <summary>Reads a single column definition.</summary>
      internal static Column Read(TextReader input, ref int line) {
        string s= ReadLine(input, false, ref line);
        if(!string.IsNullOrEmpty(s)) {
          int i= s.IndexOf("->");
          if(i>0) {
            string db;
            var type= REST.ColumnType.Unknown;
            string file= s.Substring(0, i).Trim();
            // An optional type comes after the last ';', as in "a -> b ;Text". The type is only
            // taken when ';' lies at least one character past the arrow and the text parses as a
            // type name. Otherwise the whole remainder is the database name.
            int j= s.LastIndexOf(';');
            if(j>=i+3 && System.Enum.TryParse(s.Substring(j+1).Trim(), out type)) {
              db= s.Substring(i+2, j-i-2).Trim();
            }
            else
              db= s.Substring(i+2).Trim();

            return new Column(file, db, type);
          }
          else
            throw new SettingsErrorException("Invalid column definition at line "+line);
        }

        return null;
      }

      internal void Write(TextWriter output) {
        output.Write('\t');
        output.Write(File);
        output.Write(" -> ");
        output.Write(Database);
        // Unknown (0) is omitted, and reading treats a missing type as Unknown.
        if(Type!=0) {
          output.Write(" ;");
          output.Write(Type);
        }
        output.WriteLine();
      }
    }

    /// <summary>Reads the table definitions.</summary>
    public static IEnumerable<Table> Read(TextReader input) {
      int line= 0;
      List<Table> result= new List<Table>();
      Table t;
      while((t= Table.Read(input, ref line))!=null)
        result.Add(t);
      return result;
    }

    /// <summary>Reads the table definitions from a stream.</summary>
    public static IEnumerable<Table> Read(Stream stream) {
      return Read(new StreamReader(stream, true));
    }

    /// <summary>Reads the table definitions from a file.</summary>
    public static IEnumerable<Table> Read(string file) {
      // A missing mapping file yields no tables rather than an error.
      if(System.IO.File.Exists(file)) {
        using(TextReader r= System.IO.File.OpenText(file))
          return Read(r);
      }
      else
        return Enumerable.Empty<Table>();
    }

    public static void WriteComment(TextWriter writer, string comment) {
      writer.WriteLine("; "+comment);
    }

    public static void Write(TextWriter writer, IEnumerable<Table> mapping) {
      foreach(Table table in mapping) {
        table.Write(writer);
        // The blank line after each table ends its column list when the file is read back.
        writer.WriteLine();
      }
    }
    static string ReadLine(TextReader input, bool skipEmpty, ref int line) {
      string text;
      while((text= input.ReadLine())!=null) {
        line++;
        // An empty trim array trims trailing whitespace.
        text= text.TrimEnd(System.Array.Empty<char>());
        if(text.Length==0) {
          // Table headers skip blank lines. For columns, a blank line ends the list.
          if(skipEmpty)
            continue;
          break;
        }
        else if(text[0]==';') {
          if(text.Length>1 && text[1]==';') {
            text= text.Substring(1);
            break;
          }
        }
        else
          break;
      }

      // Returns null at end of input. The line counter includes skipped lines so errors point to
      // the right line.
      return text;
    }
  }
}
