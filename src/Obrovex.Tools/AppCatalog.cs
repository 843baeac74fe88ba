using Obrovex.Core.Safety;

namespace Obrovex.Tools;

/// <summary>
/// Standard Windows apps that are NOT shortcuts in the Start Menu (Notepad, Calculator) plus the
/// Start Menu index. Built-in apps resolve by name regardless of machine language.
/// </summary>
public sealed class AppCatalog
{
    /// <summary>Exe name (what Process.Start wants) → the names people actually say.</summary>
    private static readonly (string Exe, string[] Names)[] Known =
    [
        ("notepad.exe", ["notepad", "المفكره", "مفكره", "نوتباد", "النوت باد"]),
        ("calc.exe", ["calculator", "calc", "الحاسبه", "حاسبه", "الاله الحاسبه"]),
        ("winword.exe", ["word", "وورد", "الوورد", "الورد"]),
        ("excel.exe", ["excel", "اكسل", "الاكسل", "اكسيل"]),
        ("powerpnt.exe", ["powerpoint", "باوربوينت", "البوربوينت", "بوربوينت"]),
        ("outlook.exe", ["outlook", "اوتلوك", "الاوتلوك"]),
        ("explorer.exe", ["explorer", "file explorer", "مستكشف الملفات", "المستكشف", "الملفات"]),
        ("msedge.exe", ["edge", "ايدج", "المتصفح", "متصفح"]),
        ("chrome.exe", ["chrome", "كروم", "الكروم", "جوجل كروم"]),
        ("mspaint.exe", ["paint", "الرسام", "رسام"]),
        ("ms-settings:", ["settings", "الاعدادات", "اعدادات"]),
        ("control.exe", ["control panel", "لوحه التحكم"]),
    ];

    private readonly IReadOnlyList<string> startMenuFolders;

    public AppCatalog(IReadOnlyList<string> startMenuFolders)
    {
        this.startMenuFolders = startMenuFolders;
    }

    public static AppCatalog ForCurrentUser() => new([
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
    ]);

    public sealed record Match(string Target, string Label);

    /// <summary>Best matches for a spoken app name: built-ins first, then Start Menu by label.</summary>
    public IReadOnlyList<Match> Find(string spokenName)
    {
        // Each built-in name and each shortcut label is normalized the same way as the spoken
        // name, so the comparisons below are like for like.
        string name = ArabicText.Normalize(spokenName);

        foreach ((string exe, string[] names) in Known)
        {
            if (names.Any(n => ArabicText.Normalize(n) == name))
            {
                // A built-in hit returns at once without scanning the Start Menu. Its Label is the
                // spoken name as said, not a shortcut name.
                return [new Match(exe, spokenName)];
            }
        }

        // Folders that don't exist are skipped, and unreadable subfolders are passed over instead
        // of throwing. Uninstaller shortcuts are dropped so they are never offered.
        var shortcuts = startMenuFolders.Where(Directory.Exists)
            .SelectMany(f => Directory.EnumerateFiles(f, "*.lnk",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            .Select(p => new Match(p, Path.GetFileNameWithoutExtension(p)))
            .Where(m => !m.Label.Contains("uninstall", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only an EXACT label is certain. A loose "contains" match can pick the wrong program,
        // so anything fuzzier goes back to the user as a short list to choose from.
        var exact = shortcuts.Where(m => ArabicText.Normalize(m.Label) == name).ToList();
        if (exact.Count > 0)
        {
            // The same shortcut can sit in both Start Menus. DistinctBy keeps the first, which
            // comes from the all-users folder when the catalog comes from ForCurrentUser.
            return exact.DistinctBy(m => m.Label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // A name that normalizes to empty is contained in every label, so this returns up to 8
        // arbitrary shortcuts.
        return shortcuts
            .Where(m => ArabicText.Normalize(m.Label).Contains(name))
            .DistinctBy(m => m.Label, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
    }
}
