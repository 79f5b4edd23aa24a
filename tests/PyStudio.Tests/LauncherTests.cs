using System.Diagnostics;

namespace PyStudio.Tests;

// Runs the built launcher (launcher/, src/Program.cs) from a fresh temp folder, with and
// without app/PyStudio.exe beside it. On Linux its MessageBox goes to the user32 stand-in
// (stubs/user32), which writes caption and text to stderr.
public sealed class LauncherTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));

    public LauncherTests()
    {
        Directory.CreateDirectory(_dir);
        foreach (var file in Directory.GetFiles(LauncherOutputDir()))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void StartsAppBesideItAndExitsZero()
    {
        string appDir = Path.Combine(_dir, "app");
        string mark = Path.Combine(_dir, "started.txt");
        Directory.CreateDirectory(appDir);
        string app = Path.Combine(appDir, "PyStudio.exe");
        File.WriteAllText(app, $"#!/bin/sh\npwd > '{mark}.tmp' && mv '{mark}.tmp' '{mark}'\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (exitCode, _, stderr) = RunLauncher();

        Assert.True(exitCode == 0, $"exit code {exitCode}, stderr: {stderr}");
        // The launcher does not wait for the app, so give the app a moment to leave its mark.
        var clock = Stopwatch.StartNew();
        while (!File.Exists(mark) && clock.Elapsed < TimeSpan.FromSeconds(10))
            Thread.Sleep(50);
        Assert.True(File.Exists(mark), "app/PyStudio.exe was not started");
        Assert.Equal(appDir, File.ReadAllText(mark).Trim()); // started in its own folder
    }

    [Fact]
    public void WithoutAppExitsOneAndNamesMissingPath()
    {
        var (exitCode, _, stderr) = RunLauncher();

        Assert.Equal(1, exitCode);
        Assert.Contains(Path.Combine(_dir, "app", "PyStudio.exe"), stderr);
    }

    // launcher/bin/<Config>/<tfm>/, found from this assembly's tests/PyStudio.Tests/bin/<Config>/<tfm>/.
    private static string LauncherOutputDir()
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string tfm = baseDir.Name;
        string config = baseDir.Parent!.Name;
        for (var dir = baseDir; dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "launcher", "Launcher.csproj")))
            {
                string output = Path.Combine(dir.FullName, "launcher", "bin", config, tfm);
                Assert.True(File.Exists(Path.Combine(output, "PyStudioLauncher.dll")), $"launcher not built in {output}");
                return output;
            }
        }
        throw new InvalidOperationException("launcher/Launcher.csproj not found above " + baseDir.FullName);
    }

    // Runs the apphost: with "dotnet PyStudioLauncher.dll" Environment.ProcessPath is the dotnet
    // host, and the launcher would look for app/ beside dotnet instead of beside itself.
    private (int ExitCode, string Stdout, string Stderr) RunLauncher()
    {
        var psi = new ProcessStartInfo(Path.Combine(_dir, "PyStudioLauncher"))
        {
            WorkingDirectory = Path.GetTempPath(), // not the launcher's folder
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Let the apphost find the runtime this test runs on (.../shared/Microsoft.NETCore.App/<ver>/).
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_ROOT")))
            psi.Environment["DOTNET_ROOT"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "..", "..", ".."));

        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail("launcher did not exit within 30 s");
        }
        // The started app inherits the launcher's stdout/stderr, so the pipes close when it exits too.
        Task.WaitAll(new Task[] { stdout, stderr }, TimeSpan.FromSeconds(10));
        return (process.ExitCode,
                stdout.IsCompletedSuccessfully ? stdout.Result : "",
                stderr.IsCompletedSuccessfully ? stderr.Result : "");
    }
}
