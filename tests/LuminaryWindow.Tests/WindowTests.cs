using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Xunit;

namespace LuminaryWindow.Tests;

[UnsupportedOSPlatform("windows")]
public class WindowTests
{
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "LuminaryWindow.exe");

    private static Process StartWindow(string exe, string? dataDir, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = AppContext.BaseDirectory };
        info.ArgumentList.Add(exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (dataDir != null) info.Environment["LUMINARY_DATA"] = dataDir;
        return Process.Start(info)!;
    }

    [Theory]
    [InlineData("--url {0}")]
    [InlineData("--url={0}")]
    public async Task OpensTheWindowOnTheGivenAddress(string commandLine)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var dataDir = Directory.CreateTempSubdirectory().FullName;
        var args = string.Format(commandLine, $"http://127.0.0.1:{port}/some/path").Split(' ');
        using var window = StartWindow(Exe, dataDir, args);
        try
        {
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal("/some/path", context.Request.Url!.AbsolutePath);
            context.Response.Close();
            Assert.True(Directory.Exists(Path.Combine(dataDir, "webview2")));
        }
        finally
        {
            window.Kill(true);
            window.WaitForExit();
            Directory.Delete(dataDir, true);
        }
    }

    [Fact]
    public async Task WithoutUrlStartsTheBundleLauncher()
    {
        var bundle = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(bundle, "LuminaryWindow.exe");
        File.Copy(Exe, exe);
        File.WriteAllText(Path.Combine(bundle, "Luminary.ps1"), "Write-Host started\n");
        var cmd = Path.Combine(bundle, "Luminary.cmd");
        File.WriteAllText(cmd, "#!/bin/sh\necho started > launched\n");
        File.SetUnixFileMode(cmd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var window = StartWindow(exe, null);
        try
        {
            Assert.True(window.WaitForExit(30_000));
            var launched = Path.Combine(bundle, "launched");
            for (var i = 0; i < 100 && !File.Exists(launched); i++) await Task.Delay(100);
            Assert.True(File.Exists(launched));
        }
        finally
        {
            window.Kill(true);
            Directory.Delete(bundle, true);
        }
    }
}
