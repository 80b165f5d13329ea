/*
 * Runs the built program with --help, first alone and then for backup, and checks the exit code,
 * the banner start, the four url commands, the place of the CSV Options heading and that --debug
 * stays hidden.
 */
using Xunit;

namespace LanlaNia.Tests;

public class HelpTests
{
    [Fact]
    public void HelpShowsTheBannerCommandsAndCsvOptions()
    {
        var (code, output) = Td.Run("--help");
        Assert.Equal(0, code);
        Assert.StartsWith("td v1.0.0 | ", output);
        foreach (var command in new[] { "backup", "export", "restore", "import" })
            Assert.Contains("  " + command + " <url>", output);

        (code, output) = Td.Run("backup", "--help");
        Assert.Equal(0, code);
        var csv = output.IndexOf("CSV Options:");
        // The heading must fall after --folder and before --delimiter, so CSV options are grouped
        // under it; the whole output becomes the failure message.
        Assert.True(output.IndexOf("--folder") < csv && csv < output.IndexOf("--delimiter"), output);
        Assert.DoesNotContain("--debug", output);
    }
}
