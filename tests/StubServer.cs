/*
 * Builds the patch server project once per test run and starts it with dotnet on a free loopback
 * port for one release folder. It waits for the server's startup line and only then sets
 * QUARIRIX_PATCH_URL for the launcher code running in this process. Dispose kills the server and
 * waits for it, so the next test starts clean.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Quaririx.Launcher.Tests;

/// <summary>
/// Runs the patch server stand-in from stubs/PatchServer on a free local port for one release folder
/// and points the launcher at it through QUARIRIX_PATCH_URL.
/// </summary>
internal sealed class StubServer : IDisposable
{
    /// <summary>
    /// Lazy's default mode caches a failed build, so later servers rethrow that failure instead of
    /// building again.
    /// </summary>
    private static readonly Lazy<string> Built = new(Build);
    private readonly Process _process;

    public StubServer(string release, bool bundle = true)
    {
        var port = FreePort();
        var ready = new ManualResetEventSlim();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{Built.Value}\" --urls http://127.0.0.1:{port} --release \"{release}\" --version 2.0.0 --notes \"Release notes\" --bundle {(bundle ? "true" : "false")}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }
        };
        _process.OutputDataReceived += (_, line) =>
        {
            if (line.Data?.Contains("Now listening") == true)
            {
                ready.Set();
            }
        };
        _process.Start();
        // Without this call OutputDataReceived never fires, and the wait below always times out.
        _process.BeginOutputReadLine();
        Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), "the patch server did not start");
        Environment.SetEnvironmentVariable("QUARIRIX_PATCH_URL", "http://127.0.0.1:" + port);
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port, and the listener is stopped so that the server can
    /// bind it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }

    private static string Build()
    {
        var output = Path.Combine(Sandbox.Root, "patch-server");
        using var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{Path.Combine(Sandbox.Stubs, "PatchServer")}\" -o \"{output}\"") { UseShellExecute = false })!;
        build.WaitForExit();
        Assert.Equal(0, build.ExitCode);
        return Path.Combine(output, "PatchServer.dll");
    }
}
