/*
 * Starts LanlaNiaServer as a separate dotnet process on a port taken from FreePort, then polls
 * that port with TCP connects until it accepts. Url points at database 1000 on that port, and
 * Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LanlaNia.Tests;

/// <summary>
/// Starts the stand-in service (stubs/LanlaNiaServer) with its sample data on a free 127.0.0.1 port
/// </summary>
sealed class StandInServer : IDisposable
{
    readonly Process process;

    public string Url { get; }

    public StandInServer()
    {
        var port = FreePort();

        // built beside the tests: stubs/LanlaNiaServer/bin/<configuration>/<framework>
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five folders up from the test output is the root holding stubs; bin.Parent.Name and
        // bin.Name supply the configuration and framework folders.
        var folder = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "LanlaNiaServer", "bin", bin.Parent.Name, bin.Name);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder };
        foreach (var arg in new[] { Path.Combine(folder, "LanlaNiaServer.dll"), "--urls", $"http://127.0.0.1:{port}" })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        Url = $"http://127.0.0.1:{port}/api/v2/1000";

        // Up to 300 failed connects, 100 ms apart, which is about 30 seconds; past that, or once
        // the process has exited, the SocketException leaves the constructor.
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (tries < 300 && !process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>A 127.0.0.1 port that nothing listens on at the moment</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The port is released here, so it is only free at the moment of the check.
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}
