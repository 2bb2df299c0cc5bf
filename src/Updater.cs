/*
 * Checks a JSON manifest for a newer version and asks the user whether to install it. If the user
 * agrees, it downloads the executable, compares its SHA-256 against the manifest and writes it to
 * the temp folder. It then starts a batch script that waits, copies the download over the running
 * executable, restarts it and deletes the temp copy, while the application shuts down. Failures
 * before the user agrees are ignored.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace LanteZa
{
    public static class Updater
    {
        /// <summary>
        /// The manifest version is compared against this value, so it must rise with each release
        /// or the same update keeps being offered.
        /// </summary>
        public const string CurrentVersion = "1.1.0";
        private const string Manifest = "https://updates.example/downloads/windows-wpf.json";

        /// <summary>
        /// The lowercase property names match the manifest keys, and the case-insensitive option
        /// also accepts other casing.
        /// </summary>
        private record Info(string version, string url, string notes, string sha256);

        public static async Task CheckAsync()
        {
            bool installing = false;
            try
            {
                // The 20-second timeout covers both the manifest fetch and the executable
                // download.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                http.DefaultRequestHeaders.Add("User-Agent", "LanteZa-Updater");
                var info = JsonSerializer.Deserialize<Info>(
                    await http.GetStringAsync(Manifest),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || string.IsNullOrWhiteSpace(info.url)) return;
                // Only a strictly newer version continues to the prompt.
                if (Compare(info.version, CurrentVersion) <= 0) return;
                if (MessageBox.Show($"LanteZa {info.version} is available (you have {CurrentVersion}).\n\n{info.notes}\n\nDownload and install now?",
                        "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
                installing = true;

                string self = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // Keeps only letters, digits, '.' and '-', so a version such as "1.2/x" becomes
                // "1.2x" and cannot add path separators to the temp file name.
                string safeVersion = new string(info.version.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
                string tmp = Path.Combine(Path.GetTempPath(), "LanteZa-" + safeVersion + ".exe");
                byte[] bytes = await http.GetByteArrayAsync(info.url);
                // Only a download matching the SHA-256 in the manifest (fetched over HTTPS) is run.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), info.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download does not match the checksum in the update manifest.");
                await File.WriteAllBytesAsync(tmp, bytes);

                string cmd = Path.Combine(Path.GetTempPath(), "zalralia-update.cmd");
                // The ping acts as a short delay so the application can exit and release its
                // executable before copy overwrites it.
                await File.WriteAllTextAsync(cmd,
                    "@echo off\r\nping 127.0.0.1 -n 3 >nul\r\n" +
                    $"copy /y \"{tmp}\" \"{self}\" >nul\r\n" +
                    $"start \"\" \"{self}\"\r\n" +
                    $"del \"{tmp}\" >nul 2>&1\r\n");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
                // Shutting down frees the running executable file so the script's copy can replace
                // it.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // The check stays silent; an install the user agreed to says why it failed.
                if (installing)
                    MessageBox.Show($"The update could not be installed.\n\n{ex.Message}", "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Returns &gt;0 if a &gt; b (dotted version compare).</summary>
        private static int Compare(string a, string b)
        {
            var x = a.Split('.'); var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                // Missing or non-numeric parts count as 0, so "1.1" equals "1.1.0", and "1.2" is
                // greater than "1.1.9" because the second parts compare 2 against 1.
                int xi = i < x.Length && int.TryParse(x[i], out var xv) ? xv : 0;
                int yi = i < y.Length && int.TryParse(y[i], out var yv) ? yv : 0;
                if (xi != yi) return xi.CompareTo(yi);
            }
            return 0;
        }
    }
}
