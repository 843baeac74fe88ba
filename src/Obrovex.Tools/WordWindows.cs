using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace Obrovex.Tools;

/// <summary>
/// Checks whether a document file is held open, and talks to Microsoft Word over COM
/// to let go of it or to show it again.
/// </summary>
internal static class WordWindows
{
    /// <summary>
    /// Word's save option for Close that discards changes; it is only reached after Saved was found
    /// true, so no edits are lost.
    /// </summary>
    private const int DoNotSaveChanges = 0;

    /// <summary>
    /// Show switch for <c>OpenFile</c> and <c>Show</c>.
    /// </summary>
    internal static bool ShowEnabled { get; set; } = true;

    /// <summary>
    /// Whether <paramref name="path"/> cannot be opened exclusively for read and write
    /// right now.
    /// </summary>
    public static bool IsLocked(string path)
    {
        try
        {
            // FileShare.None fails if any other handle is open. A missing file also throws an
            // IOException subclass, and a read-only file or one without write rights throws
            // UnauthorizedAccessException, so both report as locked.
            using var stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// If the file is held, binds to the document that holds it and closes it in Word,
    /// as long as it has no unsaved changes. Returns the bound app to reuse (null if
    /// none) and the failure message (null if it worked).
    /// </summary>
    public static Released Release(string path)
    {
        if (!IsLocked(path))
        {
            return new Released(null, null);
        }

        object? moniker;
        try
        {
            // A failed bind means no COM server hands over this path, so the holder is treated as
            // some other program.
            moniker = Marshal.BindToMoniker(path);
        }
        catch (COMException)
        {
            return new Released(null, "الملف مفتوح ببرنامج ثاني. سكّره وعيد الطلب.");
        }

        try
        {
            dynamic doc = moniker!;
            if (!(bool)doc.Saved)
            {
                return new Released(null, "الكتاب مفتوح بالوورد وبيه تعديلات مو محفوظة. احفظه أو سكّره وعيد الطلب.");
            }

            // Read Application before Close, since the document reference is dead afterwards.
            object app = doc.Application;
            doc.Close(DoNotSaveChanges);
            // Check again, because Word may still hold the file after closing.
            return IsLocked(path)
                ? new Released(null, "الوورد بعده ماسك الملف. سكّره وعيد الطلب.")
                : new Released(app, null);
        }
        catch (COMException)
        {
            return new Released(null, "ما كدرت أتعامل ويّا الوورد. سكّر الكتاب وعيد الطلب.");
        }
    }

    /// <summary>
    /// What Release hands back: the bound app to reuse (null if none) and the failure
    /// text (null if it worked).
    /// </summary>
    public sealed record Released(object? WordApp, string? Error);

    /// <summary>
    /// Reopens the document in the given Word instance and brings it to the front. Falls
    /// back to opening the file with its default program if that fails, or if there is
    /// no instance and <paramref name="onlyIfReleased"/> is not set.
    /// </summary>
    public static void Show(string path, object? wordApp, bool onlyIfReleased = false)
    {
        if (!ShowEnabled)
        {
            return;
        }

        if (wordApp != null)
        {
            try
            {
                dynamic word = wordApp;
                word.Visible = true;
                dynamic document = word.Documents.Open(path);
                document.Activate();
                word.Activate();
                return;
            }
            catch (COMException)
            {
                // dead reference (document closed by hand): hand it over
                OpenFile(path);
                return;
            }
            catch (RuntimeBinderException)
            {
                // The object lacks the members used above, so it is not a usable Word instance.
                OpenFile(path);
                return;
            }
        }

        if (onlyIfReleased)
        {
            return;
        }

        OpenFile(path);
    }

    public static void OpenFile(string path)
    {
        if (!ShowEnabled)
        {
            return;
        }

        // Without shell execute, the path would be started as a program rather than opened with
        // its default one.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
