/*
 * Starts the built Updater.exe under mono as users do, against a package served from an
 * HttpListener on 127.0.0.1 and a temporary install folder whose executable is a shell script
 * that leaves a marker file when it is started.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace Ginkgo.Updater.Tests;

/// <summary>
/// Each test instance gets its own random folder under the temp path as _root, and Dispose deletes
/// it recursively with everything the tests created there.
/// </summary>
public class UpdaterTests : IDisposable
{
    private static readonly string UpdaterExe = Path.Combine(AppContext.BaseDirectory, "Updater.exe");
    /// <summary>
    /// The log sits beside the test binaries and keeps growing across tests and runs, so tests
    /// record its length first and read only the text appended after that.
    /// </summary>
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "updater.log");

    private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void FewerThanThreeArgumentsExitAtOnce()
    {
        string exe = Install("app", runnable: true);

        // The updater gets only two arguments here, the executable and the URL, and must exit with
        // 0 without creating the Updates folder.
        Assert.Equal(0, Run(exe, "http://127.0.0.1:1/update.zip"));
        Assert.False(Directory.Exists(Path.Combine(_root, "app", "Updates")));
    }

    [Fact]
    public void UpdateInstallsBacksUpCleansAndRelaunches()
    {
        string exe = Install("app", runnable: true);
        string app = Path.GetDirectoryName(exe)!;

        Assert.Equal(0, Update(exe, wrongHash: false));

        Assert.Equal("v2", File.ReadAllText(Path.Combine(app, "app.txt")));
        Assert.True(File.Exists(Path.Combine(app, "sub", "new.txt")));
        Assert.True(File.Exists(Path.Combine(app, "keep.txt")));
        // The backup holds the files as they were before the install, so app.txt there still reads
        // v1.
        Assert.Equal("v1", File.ReadAllText(Path.Combine(app, "Updates", "backup", "app.txt")));
        Assert.False(File.Exists(Path.Combine(app, "Updates", "staging", "update.zip")));
        Assert.False(Directory.Exists(Path.Combine(app, "Updates", "staging", "extracted")));
        Assert.True(Started(app));
    }

    [Fact]
    public void FailureIsLoggedAndBackupRestored()
    {
        // A wrong hash stops the update before anything is installed, and the backup an earlier
        // update left is not copied back.
        string exe = Install("hash", runnable: true);
        string app = Path.GetDirectoryName(exe)!;
        // This pre-existing backup holds "v0", so a restore would show up as app.txt changing from
        // v1 to v0.
        Directory.CreateDirectory(Path.Combine(app, "Updates", "backup"));
        File.WriteAllText(Path.Combine(app, "Updates", "backup", "app.txt"), "v0");
        long logLength = LogLength();

        Update(exe, wrongHash: true);

        Assert.Equal("v1", File.ReadAllText(Path.Combine(app, "app.txt")));
        Assert.Contains("ERROR: SHA256 validation failed", NewLog(logLength));
        Assert.False(Started(app));

        // A relaunch that cannot start fails after the install, so the backup is copied back.
        exe = Install("relaunch", runnable: false);
        app = Path.GetDirectoryName(exe)!;
        logLength = LogLength();

        Update(exe, wrongHash: false);

        Assert.Equal("v1", File.ReadAllText(Path.Combine(app, "app.txt")));
        // The restore copies backed-up files back but leaves files that only the package added, so
        // new.txt remains.
        Assert.True(File.Exists(Path.Combine(app, "sub", "new.txt")));
        Assert.Contains("ERROR: ", NewLog(logLength));
    }

    private string Install(string name, bool runnable)
    {
        string app = Path.Combine(_root, name);
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "app.txt"), "v1");
        File.WriteAllText(Path.Combine(app, "keep.txt"), "not in the package");

        string exe = Path.Combine(app, "app.sh");
        // The script creates a file named "started" in its own folder, which Started looks for.
        File.WriteAllText(exe, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        if (runnable)
            Process.Start("chmod", $"+x \"{exe}\"").WaitForExit();
        return exe;
    }

    /// <summary>
    /// Zips app.txt "v2" and sub/new.txt, serves the zip once and runs the updater against it.
    /// </summary>
    private int Update(string exe, bool wrongHash)
    {
        // A random package name keeps two Update calls in the same test from writing to the same
        // folder or zip.
        string package = Path.Combine(_root, "package-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(package, "sub"));
        File.WriteAllText(Path.Combine(package, "app.txt"), "v2");
        File.WriteAllText(Path.Combine(package, "sub", "new.txt"), "new");
        string zip = package + ".zip";
        ZipFile.CreateFromDirectory(package, zip);
        byte[] bytes = File.ReadAllBytes(zip);

        using var sha = SHA256.Create();
        // With wrongHash the digest is taken of a single zero byte instead of the zip, so it
        // cannot match; either way it becomes lowercase hex without dashes.
        string hash = BitConverter.ToString(sha.ComputeHash(wrongHash ? new byte[1] : bytes)).Replace("-", "").ToLowerInvariant();

        // Binding to port 0 lets the system pick a free port, which is read back and released so
        // the HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        try
        {
            // GetContext blocks on a background thread until the updater's first request, which
            // gets the whole zip with its length set; a second request would not be answered.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            return Run(exe, $"http://127.0.0.1:{port}/update.zip", hash);
        }
        finally
        {
            // The listener is closed however Run ends, so the port is released before the next
            // Update.
            listener.Close();
        }
    }

    private static int Run(params string[] args)
    {
        // Mono runs the updater, and each argument is wrapped in double quotes so paths with
        // spaces stay one argument.
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{UpdaterExe}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false
        })!;
        // A run still going after 60 seconds fails the test instead of hanging it.
        Assert.True(process.WaitForExit(60000), "the updater did not exit");
        return process.ExitCode;
    }

    private static bool Started(string app)
    {
        string marker = Path.Combine(app, "started");
        // The relaunched script may start after the updater has exited, so this polls up to 50
        // times at 100 ms, about five seconds, before giving up.
        for (int i = 0; i < 50 && !File.Exists(marker); i++)
            Thread.Sleep(100);
        return File.Exists(marker);
    }

    private static long LogLength() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    /// <summary>
    /// The earlier length is used as a character index, which matches the byte offset only for
    /// single-byte text.
    /// </summary>
    private static string NewLog(long from) => File.ReadAllText(LogPath).Substring((int)from);
}
