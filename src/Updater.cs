using System.Diagnostics;
using System.IO.Compression;
using System.Net;

namespace TalkPanelDesk;

/// <summary>Finds and installs newer versions of List Desk from the feed in Settings.</summary>
public static class Updater
{
    static readonly Version Current = typeof(Updater).Assembly.GetName().Version!;

    /// <summary>This build's version, as "1.0.0".</summary>
    public static string CurrentDisplay => Current.ToString(3);

    /// <summary>
    /// The feed is a text file: the newest version, the address of its zip, then its read-me.
    /// </summary>
    /// <returns>Null when the feed's version is not newer than this one.</returns>
    public static async Task<(string Version, string Readme, string Url, string[] Lines)?> CheckAsync()
    {
        using var web = new WebClient();
        var lines = (await web.DownloadStringTaskAsync(new Uri(Settings.Load().UpdateFeed)))
            .Replace("\r\n", "\n").Split('\n');
        var version = lines[0].Trim();
        if (lines.Length < 2 || Version.Parse(version) <= Current) return null;
        var readme = lines.Skip(2).ToArray();
        return (version, string.Join(Environment.NewLine, readme).Trim(), lines[1].Trim(), readme);
    }

    /// <summary>Unpacks the version's zip over the program's folder and starts it again.</summary>
    public static async Task InstallAsync(string version, string readme, string url)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        var zip = Path.Combine(Path.GetTempPath(), "ListDesk-" + version + ".zip");
        using (var web = new WebClient()) await web.DownloadFileTaskAsync(new Uri(url), zip);
        using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
            {
                var target = Path.Combine(folder, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A running file can be moved but not written over.
                if (File.Exists(target))
                {
                    File.Delete(target + ".old");
                    File.Move(target, target + ".old");
                }
                entry.ExtractToFile(target);
            }
        File.Delete(zip);
        File.WriteAllText(Path.Combine(folder, "readme.txt"), readme);
        Log.Info("Updated to List Desk " + version);
        Process.Start(Application.ExecutablePath)?.Dispose();
    }
}
