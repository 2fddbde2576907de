/*
 * Shows an available update's release notes and, on request, downloads the installer into memory
 * under a size cap. It then checks the download's SHA-256 against the expected hash, writes it to
 * the temp folder, launches it elevated with silent-install arguments and shuts the app down. The
 * click handler disables both buttons while it works and re-enables them on each failure path, so
 * the user can retry or dismiss. DownloadAsync turns its own failures into null, while errors from
 * hashing, writing or launching land in the handler's catch.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EFT_FPS_PLZ.Services;

namespace EFT_FPS_PLZ;

public partial class UpdateDialog : Window
{
    /// <summary>
    /// 100 MiB (104,857,600 bytes), checked by DownloadAsync against the declared Content-Length
    /// and again against the running count of bytes read.
    /// </summary>
    private const long MaxInstallerBytes = 100L * 1024 * 1024;
    private readonly UpdateChecker.UpdateInfo _info;

    public UpdateDialog(UpdateChecker.UpdateInfo info)
    {
        InitializeComponent();
        _info = info;
        txtTitle.Text = string.Format(
            LocalizationManager.GetString("UpdateDialogTitle"), info.Latest);
        // Empty or whitespace-only notes show a dash instead of a blank area.
        txtReleaseNotes.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes)
            ? "—"
            : info.ReleaseNotes;
        btnUpdate.Content = LocalizationManager.GetString("UpdateNowBtn");
        btnLater.Content = LocalizationManager.GetString("UpdateLaterBtn");

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        };
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e) => Close();

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        btnUpdate.IsEnabled = false;
        btnLater.IsEnabled = false;
        SetStatus(LocalizationManager.GetString("UpdateDownloading"), neutral: true);

        try
        {
            // The version in the file name means a second attempt for the same version overwrites
            // the earlier file.
            string tempPath = Path.Combine(Path.GetTempPath(),
                $"EFT_FPS_PLZ_App_Setup_{_info.Latest}.exe");

            byte[]? bytes = await DownloadAsync(
                _info.InstallerUrl, MaxInstallerBytes, TimeSpan.FromSeconds(60));
            if (bytes == null)
            {
                SetStatus("Download failed.", neutral: false);
                btnUpdate.IsEnabled = true;
                btnLater.IsEnabled = true;
                return;
            }

            // The hash is checked on the in-memory bytes before anything touches disk, so a
            // mismatched download is never written or run; the comparison ignores case because the
            // expected value may be upper or lower hex.
            string got = ComputeSha256Hex(bytes);
            if (!string.Equals(got, _info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(LocalizationManager.GetString("UpdateSha256Mismatch"), neutral: false);
                btnUpdate.IsEnabled = true;
                btnLater.IsEnabled = true;
                return;
            }

            await File.WriteAllBytesAsync(tempPath, bytes);

            // The "runas" verb needs UseShellExecute and asks Windows for elevation; declining
            // that prompt makes Process.Start throw, which the catch below reports.
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /NORESTART",
                UseShellExecute = true,
                Verb = "runas",
            });

            // The installer is not awaited; the app exits as soon as the process has started.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            SetStatus("Update failed: " + ex.Message, neutral: false);
            btnUpdate.IsEnabled = true;
            btnLater.IsEnabled = true;
        }
    }

    /// <summary>
    /// neutral selects the grey-blue progress colour, otherwise a light red error colour; the
    /// status line stays visible once shown.
    /// </summary>
    private void SetStatus(string text, bool neutral)
    {
        txtStatus.Text = text;
        txtStatus.Foreground = new System.Windows.Media.SolidColorBrush(neutral
            ? System.Windows.Media.Color.FromRgb(0x5A, 0x75, 0x85)
            : System.Windows.Media.Color.FromRgb(0xFF, 0x80, 0x80));
        txtStatus.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns null on a non-success status, an oversize body, a timeout or any exception.
    /// ResponseHeadersRead lets the length header be checked before the body is read: a declared
    /// 150 MiB body is rejected without reading it, and a body with no header is stopped once the
    /// running total passes maxBytes.
    /// </summary>
    private static async Task<byte[]?> DownloadAsync(
        string url, long maxBytes, TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return null;

            if (resp.Content.Headers.ContentLength is long len && len > maxBytes)
                return null;

            using var src = await resp.Content.ReadAsStreamAsync(ct);
            using var dst = new MemoryStream();
            byte[] buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                total += read;
                if (total > maxBytes) return null;
                dst.Write(buffer, 0, read);
            }
            return dst.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private static string ComputeSha256Hex(byte[] data)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(data);
        // Produces 64 lowercase hex characters for the 32-byte hash.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
