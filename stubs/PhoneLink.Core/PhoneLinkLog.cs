// Stand-in for the PhoneLink.Core transport library: its log, one text file per app.
namespace PhoneLink.Core;

public static class PhoneLinkLog
{
    static readonly object Gate = new();
    static string? _file;

    /// <summary>Opens the log file in <paramref name="dir"/> (or the app's default folder); lines
    /// written before this are dropped.</summary>
    public static void Init(string app, string? dir)
    {
        dir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "logs");
        Directory.CreateDirectory(dir);
        lock (Gate) _file = Path.Combine(dir, app + ".log");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Debug(string message) => Write("DEBUG", message);
    public static void Error(string where, Exception e) => Write("ERROR", $"{where}: {e}");

    static void Write(string level, string message)
    {
        lock (Gate)
        {
            if (_file == null) return;
            try { File.AppendAllText(_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}"); }
            catch (IOException) { }
        }
    }
}
