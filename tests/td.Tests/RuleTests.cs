/*
 * Tests program rules in-process: the CSV writer and reader in both directions, delimiter
 * detection, control-character handling, replacing a data file, writing and reading mappings,
 * parsing database addresses and splitting column pairs from the command line.
 */
using System.CommandLine;
using System.Globalization;
using LanlaNia.BackupRestore;
using LanlaNia.Commands;
using LanlaNia.REST;
using Xunit;

namespace LanlaNia.Tests;

public class RuleTests
{
    [Fact]
    public void CsvWriterThenReaderKeepsQuotesDelimitersAndLineBreaks()
    {
        var text = new StringWriter();
        using (var writer = new CsvWriter(text, new CsvSettings { ColumnDelimiter = ',', QuoteChar = '"' }, CultureInfo.InvariantCulture))
        {
            writer.WriteRecord("a\"b", "x,y", "l1\nl2", "plain");
            writer.WriteRecord("2", null, " z\t");
        }
        // Worked result: a field holding a quote, the delimiter or a line break is quoted and its
        // quote doubled, \n comes out as \r\n, null becomes an empty field, a field with a leading
        // space and trailing tab is quoted, and every record ends in \r\n.
        Assert.Equal("\"a\"\"b\",\"x,y\",\"l1\r\nl2\",plain\r\n2,,\" z\t\"\r\n", text.ToString());

        using var reader = new CsvReader(new StringReader(text.ToString()));
        Assert.True(reader.Read());
        // The reader returns the line break as written, \r\n, not the \n first passed in.
        Assert.Equal(new[] { "a\"b", "x,y", "l1\r\nl2", "plain" }, reader.GetRecord());
        Assert.True(reader.Read());
        // The null written earlier comes back as an empty string.
        Assert.Equal(new[] { "2", "", " z\t" }, reader.GetRecord());
        Assert.False(reader.Read());
    }

    [Fact]
    public void CsvReaderTakesTheFirstDelimiterFoundWhenNoneIsSet()
    {
        // With no delimiter set, ';' appears before ',' in the text, so ';' splits the line and
        // "y,z" stays one field.
        using var reader = new CsvReader(new StringReader("x;y,z\r\n"));
        Assert.True(reader.Read());
        Assert.Equal(new[] { "x", "y,z" }, reader.GetRecord());
    }

    [Fact]
    public void CsvControlCharactersAreRemovedOrRefused()
    {
        var text = new StringWriter();
        using (var writer = new CsvWriter(text, new CsvSettings { ColumnDelimiter = '\t', RemoveControlChars = true }))
            writer.WriteRecord("a\u0001b", "c");
        Assert.Equal("ab\tc\r\n", text.ToString());

        using var removing = new CsvReader(new StringReader("a\u0001b\tc"), new CsvSettings { ColumnDelimiter = '\t', RemoveControlChars = true });
        Assert.True(removing.Read());
        Assert.Equal(new[] { "ab", "c" }, removing.GetRecord());

        using var refusing = new CsvReader(new StringReader("a\u0001b"), new CsvSettings { ColumnDelimiter = '\t' });
        // The refusal comes from Read, not from the constructor, and its type is given with its
        // namespace.
        Assert.Throws<LanlaNia.BackupRestore.FileFormatException>(() => refusing.Read());
    }

    [Fact]
    public void ReplaceDataFileKeepsTheTargetWhenTheReplacementIsMissing()
    {
        var folder = Directory.CreateTempSubdirectory("td-rules-").FullName;
        var target = Path.Combine(folder, "data.csv");
        File.WriteAllText(target, "kept");

        // The replacement file was never created, so the call must throw some IOException.
        Assert.ThrowsAny<IOException>(() => Utilities.ReplaceDataFile(Path.Combine(folder, "missing.csv"), target));

        Assert.Equal("kept", File.ReadAllText(target));
        // After the failure the folder holds only the target, with no extra file left behind.
        Assert.Equal(new[] { target }, Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void MappingWriteThenReadKeepsTablesColumnsAndTypes()
    {
        var text = new StringWriter();
        Mapping.WriteComment(text, "a comment line");
        Mapping.Write(text, new[] {
            new Mapping.Table("Customer.csv", "Customer", new Mapping.Column("Id", ColumnType.Autonumber), new Mapping.Column("Full name", "Name", ColumnType.Text), new Mapping.Column("Raw")),
            new Mapping.Table(null, "Order", new Mapping.Column("Amount", ColumnType.Numeric))
        });

        var tables = Mapping.Read(new StringReader(text.ToString())).ToArray();

        Assert.Equal(2, tables.Length);
        Assert.Equal(("Customer.csv", "Customer"), (tables[0].File, tables[0].Database));
        // A column given one name maps to the same name on both sides, and one given no type reads
        // back as Unknown.
        Assert.Equal(new[] { ("Id", "Id", ColumnType.Autonumber), ("Full name", "Name", ColumnType.Text), ("Raw", "Raw", ColumnType.Unknown) },
            tables[0].Columns.Select(c => (c.File, c.Database, c.Type)));
        // The table written with a null file name reads back with the database name plus ".csv".
        Assert.Equal(("Order.csv", "Order", ColumnType.Numeric), (tables[1].File, tables[1].Database, tables[1].Columns.Single().Type));
    }

    [Fact]
    public void MappingReadRefusesATableWithoutColumns()
    {
        // A table line followed only by a blank line must be refused.
        var error = Assert.Throws<InvalidDataException>(() => Mapping.Read(new StringReader("; comment\r\nCustomer.csv -> Customer\r\n\r\n")));
        Assert.Contains("No columns defined", error.Message);
    }

    /// <summary>
    /// A bare number goes to the default host; a /db/&lt;id&gt; path or an
    /// api/&lt;id&gt;/describe.json path is rewritten to api/v2/&lt;id&gt;/; a non-numeric id or
    /// another path is refused.
    /// </summary>
    [Theory]
    [InlineData("123", "https://www.lanlania.net/secure/api/v2/123/")]
    [InlineData("http://127.0.0.1:5080/db/123-4", "http://127.0.0.1:5080/api/v2/123-4/")]
    [InlineData("http://localhost/x/api/55/describe.json", "http://localhost/x/api/v2/55/")]
    [InlineData("http://localhost/db/abc", null)]
    [InlineData("http://localhost/other/123", null)]
    [InlineData("12a", null)]
    public void TryParseApiUrlAcceptsDatabaseAddressesOnly(string url, string expected)
    {
        Assert.Equal(expected is not null, Settings.TryParseApiUrl(url, out var uri));
        // When refused, uri is null, so the expected text is null as well.
        Assert.Equal(expected, uri?.ToString());
    }

    [Fact]
    public void ParseColumnListSplitsAtASingleEqualsSign()
    {
        // The option is built with the parser under test and allows several values in one token,
        // so "Price=Amount a==b" yields two entries.
        var option = new Option<KeyValuePair<string, string>[]>("-c", CommandUtilities.ParseColumnList) { Arity = ArgumentArity.OneOrMore, AllowMultipleArgumentsPerToken = true };
        var command = new RootCommand { option };

        var pairs = command.Parse("-c Price=Amount a==b").GetValueForOption(option);

        // "a==b" holds more than one equals sign, so it is not split and serves as both key and
        // value.
        Assert.Equal(new[] { KeyValuePair.Create("Price", "Amount"), KeyValuePair.Create("a==b", "a==b") }, pairs);
    }
}
