using System.Diagnostics;

namespace LanlaNia.Tests;

/// <summary>
/// Runs the built program as a user does and collects what it prints
/// </summary>
static class Td
{
    /// <summary>The folder of the built td.dll beside the tests</summary>
    public static readonly string Folder = AppContext.BaseDirectory;

    public static (int Code, string Output) Run(params string[] args) => RunIn(Folder, Directory.GetCurrentDirectory(), args);

    /// <summary>Runs td.dll from <paramref name="programFolder"/> in the working folder <paramref name="workFolder"/></summary>
    public static (int Code, string Output) RunIn(string programFolder, string workFolder, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workFolder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(programFolder, "td.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000))
            process.Kill(true);
        return (process.ExitCode, output + error.Result);
    }
}
