/*
 * Appends one timestamped line per call to log.txt in the settings folder, tagged INFO, ERROR or
 * CRASH; for exceptions the text is the location followed by the exception's ToString, which keeps
 * type, message and stack trace.
 */
namespace TalkPanelDesk;

/// <summary>log.txt in List Desk's folder: a dated line for each event, with any exception in full.</summary>
public static class Log
{
    /// <summary>
    /// Serializes writers within this process so lines from different threads don't interleave.
    /// </summary>
    static readonly object Lock = new();

    public static void Info(string text) => Write("INFO", text);

    public static void Error(Exception ex, string where) => Write("ERROR", where + ": " + ex);

    public static void Crash(Exception ex, string where) => Write("CRASH", where + ": " + ex);

    static void Write(string kind, string text)
    {
        // Only file-system and access errors are swallowed here; any other exception still reaches
        // the caller.
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Settings.FolderPath);
                File.AppendAllText(Path.Combine(Settings.FolderPath, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind} {text}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
