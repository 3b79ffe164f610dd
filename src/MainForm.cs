/*
 * Everything runs from the form's Shown event. All paths derive from the executable's directory,
 * so the staging, extract and backup folders live under Updates inside the install folder. Steps
 * run strictly in sequence and share the fields set in the constructor. Progress moves in fixed
 * stages, with the download stage filling 5 to 30. Any exception jumps to one handler, which logs
 * it, copies back the backup this run made, if any, and closes the window.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace Ginkgo.Updater;

public class MainForm : Form
{
    /// <summary>
    /// Its directory is the install folder that is backed up and overwritten, and this file is
    /// relaunched at the end.
    /// </summary>
    private readonly string _currentExe;
    private readonly string _downloadUrl;
    /// <summary>
    /// Compared case-insensitively with the hex SHA-256 of the downloaded package.
    /// </summary>
    private readonly string _expectedHash;

    private System.ComponentModel.IContainer? components = null;

    private Panel headerPanel = null!;
    private Label titleLabel = null!;
    private Label statusLabel = null!;
    private ProgressBar progressBar = null!;

    public MainForm(string currentExe, string downloadUrl, string expectedHash)
    {
        InitializeComponent();

        _currentExe = currentExe;
        _downloadUrl = downloadUrl;
        _expectedHash = expectedHash;

        // Starting on Shown lets the window paint before work begins; each await resumes on the UI
        // thread, so labels are set directly.
        Shown += async (_, _) => await RunUpdateAsync();
    }

    private async Task RunUpdateAsync()
    {
        string appDir = Path.GetDirectoryName(_currentExe)!;
        string updatesDir = Path.Combine(appDir, "Updates");
        string stagingDir = Path.Combine(updatesDir, "staging");
        string extractDir = Path.Combine(stagingDir, "extracted");

        string backupDir = Path.Combine(updatesDir, "backup");
        bool backupMade = false;

        string zipPath = Path.Combine(stagingDir, "update.zip");

        try
        {
            Directory.CreateDirectory(stagingDir);

            progressBar.Value = 5;
            statusLabel.Text = "Downloading update...";
            await DownloadFileAsync(_downloadUrl, zipPath);

            statusLabel.Text = "Verifying integrity...";
            if (!VerifyHash(zipPath, _expectedHash))
                throw new Exception("SHA256 validation failed");

            progressBar.Value = 30;
            statusLabel.Text = "Extracting update...";

            // ExtractToDirectory throws when a target file already exists, so leftovers from an
            // earlier run are removed first.
            if (Directory.Exists(extractDir))
                Directory.Delete(extractDir, true);

            ZipFile.ExtractToDirectory(zipPath, extractDir);

            progressBar.Value = 50;
            statusLabel.Text = "Preparing update...";

            // Runs before the backup and copy, so the executable is not overwritten while the
            // application still holds it.
            await WaitForFileUnlock();

            statusLabel.Text = "Creating backup...";

            // Clearing the old backup keeps stale files out of what a restore would copy back.
            if (Directory.Exists(backupDir))
                Directory.Delete(backupDir, true);

            CopyDirectory(appDir, backupDir);
            backupMade = true;

            progressBar.Value = 70;
            statusLabel.Text = "Installing update...";

            CopyDirectory(extractDir, appDir);

            progressBar.Value = 90;

            // Cleanup
            TryDelete(zipPath);
            TryDeleteDirectory(extractDir);

            statusLabel.Text = "Restarting application...";
            progressBar.Value = 100;

            await Task.Delay(1000);

            Process.Start(new ProcessStartInfo
            {
                FileName = _currentExe,
                UseShellExecute = true
            });

            Close();
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex.Message);

            statusLabel.Text = "Update failed. Restoring backup...";

            try
            {
                // Copies this run's backup over the install folder, overwriting files the failed
                // install replaced; a backup left by an earlier update is older than the install.
                if (backupMade)
                    CopyDirectory(backupDir, appDir);
            }
            catch (Exception restoreEx)
            {
                Log("Restore failed: " + restoreEx.Message);
            }

            // Keeps the failure message visible before the window closes.
            await Task.Delay(2000);
            Close();
        }
    }

    /// <summary>
    /// Streams the body in 8 KB chunks so progress can be shown while the file arrives.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destination)
    {
        using var client = new HttpClient();
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

        response.EnsureSuccessStatusCode();

        // -1 means no Content-Length was sent; the bar then stays at 5 until the download ends.
        var total = response.Content.Headers.ContentLength ?? -1L;

        using var stream = await response.Content.ReadAsStreamAsync();
        using var file = new FileStream(destination, FileMode.Create, FileAccess.Write);

        var buffer = new byte[8192];
        long totalRead = 0;
        int read;

        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            totalRead += read;

            if (total > 0)
            {
                // Maps the downloaded share onto 0 to 25, then adds 5 and caps at 30; for 5 MB of
                // 20 MB, 6 is shown as 11.
                var percent = (int)((totalRead * 25) / total);
                progressBar.Invoke(() =>
                    progressBar.Value = Math.Min(percent + 5, 30));
            }
        }
    }

    private bool VerifyHash(string filePath, string expectedHash)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(filePath);

        // ToHexString produces uppercase hex, hence the case-insensitive comparison.
        var hash = Convert.ToHexString(sha.ComputeHash(stream));
        return string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recreates the folder tree first so every file copy has an existing target directory;
    /// existing files are overwritten and extra target files are left in place.
    /// </summary>
    private void CopyDirectory(string sourceDir, string targetDir)
    {
        foreach (var dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(sourceDir, targetDir));

        foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
        {
            var targetPath = file.Replace(sourceDir, targetDir);
            File.Copy(file, targetPath, true);
        }
    }

    /// <summary>
    /// Makes up to ten attempts, one second apart, to open the executable exclusively; after the
    /// tenth failure it returns without throwing.
    /// </summary>
    private async Task WaitForFileUnlock()
    {
        for (int i = 0; i < 10; i++)
        {
            try
            {
                using var stream = File.Open(_currentExe, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                break;
            }
            catch
            {
                await Task.Delay(1000);
            }
        }
    }

    private void TryDelete(string file)
    {
        // Errors are swallowed so cleanup cannot fail the update.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    private void TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    private void Log(string message)
    {
        try
        {
            var logPath = Path.Combine(AppContext.BaseDirectory, "updater.log");
            // Writes to the updater's own folder, not the install folder; logging errors are
            // ignored.
            File.AppendAllText(logPath, $"{DateTime.Now}: {message}\n");
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        headerPanel = new Panel();
        titleLabel = new Label();
        statusLabel = new Label();
        progressBar = new ProgressBar();
        SuspendLayout();
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.White;
        ClientSize = new Size(420, 180);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Updating Ginkgo";

        // Header panel
        headerPanel.Dock = DockStyle.Top;
        headerPanel.Height = 50;
        headerPanel.BackColor = Color.FromArgb(76, 175, 80);

        // Title label
        titleLabel.Dock = DockStyle.Fill;
        titleLabel.ForeColor = Color.White;
        titleLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        titleLabel.Padding = new Padding(20, 0, 0, 0);
        titleLabel.Text = "Ginkgo Update";
        headerPanel.Controls.Add(titleLabel);

        // Status text
        statusLabel.Location = new Point(30, 80);
        statusLabel.Size = new Size(360, 20);
        statusLabel.Font = new Font("Segoe UI", 10F);
        statusLabel.ForeColor = Color.FromArgb(60, 60, 60);
        statusLabel.Text = "Preparing update...";

        // Progress bar
        progressBar.Location = new Point(30, 110);
        progressBar.Size = new Size(360, 20);
        progressBar.Style = ProgressBarStyle.Continuous;

        Controls.Add(headerPanel);
        Controls.Add(statusLabel);
        Controls.Add(progressBar);

        ResumeLayout(false);
    }
}
