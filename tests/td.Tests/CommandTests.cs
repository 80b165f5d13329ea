using System.Text;
using Xunit;

namespace LanlaNia.Tests;

/// <summary>
/// Each command run through the built program against the stand-in service and its sample data
/// </summary>
public sealed class CommandTests : IDisposable
{
    /// <summary>
    /// A fresh in-memory database for each test, so records that one test imports never reach
    /// another test.
    /// </summary>
    readonly StandInServer server = new();
    /// <summary>
    /// The working directory handed to each run, so relative paths such as "bak" or "in.csv"
    /// resolve inside it; Dispose deletes it recursively.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("td-tests-").FullName;

    string[] Login => [server.Url, "-u", "admin@example.com", "-p", "secret"];

    (int Code, string Output) Run(params string[] args) => Td.RunIn(Td.Folder, work, args);

    string Work(string path) => Path.Combine(work, path);

    /// <summary>
    /// Splits on either line ending and drops empty entries, so a trailing newline does not add an
    /// element when output is compared with an array.
    /// </summary>
    static string[] Lines(string text) => text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);

    public void Dispose()
    {
        // The server is stopped before the folder is deleted.
        server.Dispose();
        Directory.Delete(work, true);
    }

    [Fact]
    public void BackupWritesEveryTableThenFetchesTheChangedRecord()
    {
        // The first backup writes one CSV per table, a 1000.tdbackup file that lists the table for
        // each CSV, and each attachment under files/.
        var (code, output) = Run(["backup", .. Login, "-f", "bak"]);
        Assert.True(code == 0, output);
        Assert.Contains("Customer.csv -> Customer", File.ReadAllText(Work("bak/1000.tdbackup")));
        var customers = File.ReadAllLines(Work("bak/Customer.csv"));
        Assert.StartsWith("@row.id\tId\tName\t", customers[0]);
        Assert.Contains("\t./files/r1c5-contract-R1.txt\t", customers[1]);
        Assert.Equal("Contract of Alice Smith\n", File.ReadAllText(Work("bak/files/r1c5-contract-R1.txt")));
        Assert.Equal(["@row.id\tId\tItem", "1\t1\tChair"], File.ReadAllLines(Work("bak/Order.csv")));

        File.WriteAllText(Work("new.txt"), "New contract");
        // Replaces the contract of row 1 and renames row 2; the import passes "-d ," because this
        // file uses commas while the backups use tabs.
        File.WriteAllText(Work("change.csv"), "Id,Name,Contract\r\n1,Alice Smith,new.txt\r\n2,Bob Changed,\r\n");
        Assert.Equal(0, Run(["import", .. Login, "-t", "Customer", "-f", "change.csv", "-d", ","]).Code);
        (code, output) = Run(["backup", .. Login, "-f", "bak", "-v"]);
        Assert.True(code == 0, output);
        Assert.Contains("0 records deleted, 1 records intact", output);
        // The replaced contract's file ends in R2 where the first backup's ended in R1, and the R1
        // file no longer remains in files/.
        Assert.Equal([Work("bak/files/r1c5-new-R2.txt")], Directory.GetFiles(Work("bak/files")));
        customers = File.ReadAllLines(Work("bak/Customer.csv"));
        // A header line plus the three customers.
        Assert.Equal(4, customers.Length);
        Assert.Contains(customers, line => line.StartsWith("1\t1\tAlice Smith\t"));
        Assert.Contains(customers, line => line.StartsWith("2\t2\tBob Changed\t"));
        Assert.Contains(customers, line => line.StartsWith("3\t3\tCarol White\t"));
    }

    [Fact]
    public void BackupOfChosenTablesLeavesTheNextBackupWorking()
    {
        // A backup limited to the Order table with -t, so the Customer table is left out of the
        // backup file.
        Assert.Equal(0, Run(["backup", .. Login, "-f", "bak", "-t", "Order"]).Code);
        Assert.DoesNotContain("Customer", File.ReadAllText(Work("bak/1000.tdbackup")));

        // A full backup into the same folder must still add Customer even though the earlier run
        // left it out.
        var (code, output) = Run(["backup", .. Login, "-f", "bak"]);
        Assert.True(code == 0, output);
        Assert.Contains("Customer.csv -> Customer", File.ReadAllText(Work("bak/1000.tdbackup")));
        Assert.Equal(4, File.ReadAllLines(Work("bak/Customer.csv")).Length);
    }

    [Fact]
    public void RestoreWritesTheBackupBackAndListsTheRefusedRows()
    {
        Assert.Equal(0, Run(["backup", .. Login, "-f", "bak"]).Code);
        var data = Work("bak/Customer.csv");
        // Matching on the preceding "\n" limits the change to the line that starts with row 3,
        // whose Id becomes text the service cannot accept.
        File.WriteAllText(data, File.ReadAllText(data).Replace("Bob Jones", "Bob Restored").Replace("\n3\t3\t", "\n3\tabc\t"));

        var (code, output) = Run(["restore", .. Login, "-f", "bak"]);
        // One refused row is enough to make restore exit with 3.
        Assert.True(code == 3, output);
        var errors = File.ReadAllLines(Work("bak/Customer.errors.csv"));
        Assert.Equal(2, errors.Length);
        Assert.StartsWith("3\tabc\tCarol White\t", errors[1]);
        // The errors file repeats the row and appends the service's message as a CSV field, with
        // its inner quotes doubled.
        Assert.EndsWith("\t\"Id: Value \"\"abc\"\" is not a valid Autonumber value\"", errors[1]);
        // Sorting by Id shows Bob's new name written back and Carol's row left as it was.
        Assert.Equal(["Name", "Alice Smith", "Bob Restored", "Carol White"], Lines(Run(["export", .. Login, "-t", "Customer", "-f", "-", "-c", "Name", "-s", "Id"]).Output));
    }

    [Fact]
    public void ImportMapsFileColumnsUploadsFilesAndListsBadRows()
    {
        File.WriteAllText(Work("note.txt"), "a note");
        // A port nothing listens on, so fetching this file fails.
        var unreachable = $"http://127.0.0.1:{StandInServer.FreePort()}/gone.txt";
        File.WriteAllText(Work("in.csv"), $"Who,Cost,File,Extra\r\nDan,7.5,note.txt,x\r\nEve,lots,,y\r\nGus,1,{unreachable},z\r\n");

        // The -c mappings rename file columns to table columns; Extra has no mapping.
        var (code, output) = Run(["import", .. Login, "-t", "Customer", "-f", "in.csv", "-d", ",", "-c", "Who=Name", "Cost=Amount", "File=Contract"]);
        Assert.True(code == 3, output);
        var errors = File.ReadAllLines(Work("in.errors.csv"));
        // The errors file keeps the original header and rows and adds one column with the reason;
        // Eve fails because "lots" is not a number.
        Assert.Equal(["Who,Cost,File,Extra", "Eve,lots,,y,\"\"\"Cost\"\": failed to convert \"\"lots\"\" to Numeric\""], errors[..2]);
        Assert.StartsWith($"Gus,1,{unreachable},z,\"\"\"File\"\": failed to fetch, ", errors[2]);

        // Dan's row was imported; the export downloads the uploaded note beside the output file.
        Assert.Equal(0, Run(["export", .. Login, "-t", "Customer", "-f", "out/dan.csv", "-c", "Name", "Amount", "Contract", "-F", "[Name] = \"Dan\"", "-d", ","]).Code);
        Assert.Equal(["Name,Amount,Contract", "Dan,7.5,./files/r4c5-note-R1.txt"], File.ReadAllLines(Work("out/dan.csv")));
        Assert.Equal("a note", File.ReadAllText(Work("out/files/r4c5-note-R1.txt")));

        (code, output) = Run(["import", .. Login, "-t", "Nope", "-f", "in.csv", "-d", ","]);
        Assert.True(code == 3, output);
        Assert.Contains("errors were written to \"in.errors.csv\"", output);
    }

    [Fact]
    public void ImportLeavesOutAnExcludedFileColumn()
    {
        File.WriteAllText(Work("in.csv"), "Name,Amount,Extra\r\nFay,3,x\r\n");

        // -X Extra drops the column that has no match in the table, so the import succeeds.
        var (code, output) = Run(["import", .. Login, "-t", "Customer", "-f", "in.csv", "-d", ",", "-X", "Extra"]);
        Assert.True(code == 0, output);
        Assert.Contains("Fay", Run(["export", .. Login, "-t", "Customer", "-f", "-", "-c", "Name"]).Output);
    }

    [Fact]
    public void ExportToAFileDownloadsEachRowsAttachment()
    {
        File.WriteAllText(Work("in.csv"), "Id,Contract\r\n3,note.txt\r\n");
        File.WriteAllText(Work("note.txt"), "a note");
        Assert.Equal(0, Run(["import", .. Login, "-t", "Customer", "-f", "in.csv", "-d", ","]).Code);

        // Without -d the CSV is tab-separated, and each attachment is saved under files/ beside
        // the output file.
        var (code, output) = Run(["export", .. Login, "-t", "Customer", "-f", "out/x.csv"]);
        Assert.True(code == 0, output);
        Assert.StartsWith("td v1.0.0", output);
        var lines = File.ReadAllLines(Work("out/x.csv"));
        Assert.StartsWith("Id\tName\tAmount\t", lines[0]);
        Assert.Contains("\t./files/r1c5-contract-R1.txt\t", lines[1]);
        // Index 3 is the third record after the header, the row whose contract the import just
        // set.
        Assert.Contains("\t./files/r3c5-note-R1.txt\t", lines[3]);
        Assert.Equal("Contract of Alice Smith\n", File.ReadAllText(Work("out/files/r1c5-contract-R1.txt")));
        Assert.Equal("a note", File.ReadAllText(Work("out/files/r3c5-note-R1.txt")));
    }

    [Fact]
    public void ExportToStandardOutputWritesOnlyTheChosenColumnsAndRows()
    {
        // Name=Who renames the output header, and the filter and the descending sort run on the
        // service.
        var (code, output) = Run(["export", .. Login, "-t", "Customer", "-f", "-", "-c", "Name=Who", "Amount", "-s", "Amount//DESC", "-F", "[Amount] > 50", "-d", ","]);
        Assert.Equal(0, code);
        // Amount keeps the stored form 120.50.
        Assert.Equal(["Who,Amount", "Alice Smith,120.50", "Bob Jones,80"], Lines(output));
    }

    [Fact]
    public void ExportOfAGroupedViewNamesTheAggregates()
    {
        // A grouped view: one output row per value of Active, with its headers taken from the
        // view's aggregates.
        var (code, output) = Run(["export", .. Login, "-t", "Customer", "-V", "By activity", "-f", "-", "-d", ","]);
        Assert.Equal(0, code);
        // For each Active value, the count of names and the sum of Amount.
        Assert.Equal(["Active,# of Name,Amount (sum)", "True,2,162.75", "False,1,80"], Lines(output));
    }

    [Fact]
    public void ConfigFileBesideTheProgramGivesTheDefaults()
    {
        var program = Directory.CreateDirectory(Work("program")).FullName;
        // The program is copied so that a td.config.yml can be placed beside it without touching
        // the shared build folder.
        foreach (var file in Directory.GetFiles(Td.Folder))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(program, "td.config.yml"), "delimiter: \",\"\nfolder: fromconfig\ntable: Order\nencoding: utf-16\n");

        // No -f, -t or -d is given, so folder, table, delimiter and encoding all come from the
        // config file.
        var (code, output) = Td.RunIn(program, work, ["backup", .. Login]);
        Assert.True(code == 0, output);
        Assert.Equal(["@row.id,Id,Item", "1,1,Chair"], File.ReadAllLines(Work("fromconfig/Order.csv")));
        // The first two bytes are the UTF-16 little-endian byte order mark that the "utf-16"
        // setting makes the program write.
        Assert.Equal(Encoding.Unicode.GetPreamble(), File.ReadAllBytes(Work("fromconfig/Order.csv"))[..2]);
    }

    /// <summary>
    /// The first two cases expect exit code 1 for mistakes in the options; the rest expect 3 for
    /// errors reported while the command runs.
    /// </summary>
    [Theory]
    [InlineData(1, "url: invalid value 'not-a-database'", "export", "not-a-database", "-u", "admin@example.com", "-t", "Customer", "-f", "-")]
    [InlineData(1, "You cannot specify both columns and exclude options", "export", "URL", "-u", "admin@example.com", "-t", "Customer", "-f", "-", "-c", "Name", "-X", "Amount")]
    [InlineData(3, "Excluded column 'Nope' not found", "export", "URL", "-u", "admin@example.com", "-p", "secret", "-t", "Customer", "-f", "-", "-X", "Nope")]
    [InlineData(3, "View Nope not found", "export", "URL", "-u", "admin@example.com", "-p", "secret", "-t", "Customer", "-f", "-", "-V", "Nope")]
    [InlineData(3, "ERROR: Invalid user name, password or token", "backup", "URL", "-u", "admin@example.com", "-p", "wrong", "-f", "bak")]
    public void MistakesAreReportedWithTheirExitCode(int expectedCode, string message, params string[] args)
    {
        // Attribute arguments must be constants, so the placeholder "URL" is swapped here for the
        // live server's address.
        var (code, output) = Run(args.Select(arg => arg == "URL" ? server.Url : arg).ToArray());
        Assert.Equal(expectedCode, code);
        Assert.Contains(message, output);
    }
}
