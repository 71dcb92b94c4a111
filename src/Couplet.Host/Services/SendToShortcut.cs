/*
 * Keeps a shortcut in the current user's SendTo folder that starts the running executable with
 * "--send", names it after the phone, and records its path in settings so it can be replaced or
 * removed later. Ensure deletes any older recorded shortcut and the generically named one, creates
 * the current shortcut if it is absent, and saves settings only when the path changed. Shortcuts
 * are written through the WScript.Shell COM object.
 */
using PhoneLink.Core;

namespace Couplet.Host.Services;

public static class SendToShortcut
{
    public static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

    public static string FileName(string phoneName)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_', so "My:Phone" yields
        // "My_Phone (Couplet).lnk".
        return new string(phoneName.Select(c => bad.Contains(c) ? '_' : c).ToArray()) + " (Couplet).lnk";
    }

    public static void Ensure(AppSettings settings, string phoneName)
    {
        var exe = Environment.ProcessPath ?? "";
        // Without a process path there is no target to point at, so settings are left untouched.
        if (exe.Length == 0) return;
        var link = Path.Combine(Folder, FileName(phoneName));

        // A renamed phone leaves its earlier shortcut behind, so that one is deleted; paths are
        // compared ignoring case, as Windows file names are.
        if (settings.SendToShortcut is { } old && !string.Equals(old, link, StringComparison.OrdinalIgnoreCase)) TryDelete(old);
        // The shortcut built from the generic name "Phone" is removed unless it is the one being
        // kept.
        var stale = Path.Combine(Folder, FileName("Phone"));
        if (!string.Equals(stale, link, StringComparison.OrdinalIgnoreCase)) TryDelete(stale);

        if (!File.Exists(link)) Create(link, exe, "--send", "Send to " + phoneName + " with Couplet");
        // Settings are saved only on change, so repeated calls do not rewrite them.
        if (settings.SendToShortcut != link) { settings.SendToShortcut = link; settings.Save(); }
    }

    public static void Remove(AppSettings settings)
    {
        if (settings.SendToShortcut is not { } old) return;
        TryDelete(old);
        settings.SendToShortcut = null;
        settings.Save();
    }

    private static void TryDelete(string path)
    {
        // Failures are logged rather than thrown, so Ensure and Remove carry on.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { PhoneLinkLog.Warn("SendTo delete: " + ex.Message); }
    }

    public static void Create(string lnkPath, string target, string args, string description)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell missing"))!;
        try
        {
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = target;
            sc.Arguments = args;
            sc.Description = description;
            // ",0" selects the first icon embedded in the executable.
            sc.IconLocation = target + ",0";
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            sc.Save();
            // The shell object is released in the finally block even when creating or saving the
            // shortcut throws.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
}
