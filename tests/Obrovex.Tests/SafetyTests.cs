/*
 * Tests for the safety helpers. AppCatalog matches built-in apps and Start Menu shortcut names.
 * FormalArabic finds a colloquial word after normalizing its spelling. PathGuard limits paths to
 * its roots and to attached files. ApprovalPhrases sorts a spoken reply into approve, reject or
 * unclear. Attachments ignores a file already added.
 */
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;
using Obrovex.Tools;

namespace Obrovex.Tests;

public sealed class SafetyTests : IDisposable
{
    private readonly TempFolder ws = new();

    public void Dispose() => ws.Dispose();

    [Fact]
    public void AppCatalogFindsBuiltInsAndStartMenuLabelsAsSaid()
    {
        // The catalog root gets a Programs folder of empty .lnk files; only their names matter.
        Directory.CreateDirectory(ws["Programs"]);
        foreach (var name in new[] { "برنامج الرواتب", "برنامج الرواتب - تحديث", "Uninstall برنامج الرواتب" })
            File.WriteAllText(ws[Path.Combine("Programs", name + ".lnk")], "");
        var catalog = new AppCatalog([ws.Path]);

        // Extra spaces inside and around the query are collapsed before matching the built-in
        // calculator.
        Assert.Equal("calc.exe", catalog.Find("  الآلة   الحاسبة ").Single().Target);
        // An exact label returns only its own shortcut, even though two other names contain it.
        Assert.Equal(ws[Path.Combine("Programs", "برنامج الرواتب.lnk")], catalog.Find("برنامج الرواتب").Single().Target);
        // A partial word returns both matching labels but not the Uninstall shortcut; Order makes
        // the check independent of catalog order.
        Assert.Equal(["برنامج الرواتب", "برنامج الرواتب - تحديث"], catalog.Find("الرواتب").Select(m => m.Label).Order());
    }

    [Fact]
    public void ColloquialWordIsFoundAfterNormalizing()
    {
        // The sentence spells the word ending in ة while the expected result ends in ه, so the
        // match only works after normalizing that letter.
        Assert.Equal("هسه", FormalArabic.FindColloquial("نرجو الموافقة هسة على الطلب"));
        Assert.Null(FormalArabic.FindColloquial("نرجو الموافقة على الطلب"));
    }

    [Fact]
    public void PathGuardKeepsToolsInsideRootsAndAttachedFiles()
    {
        using var elsewhere = new TempFolder();
        var attached = Path.Combine(elsewhere.Path, "staff.xlsx");
        var attachments = new Attachments();
        attachments.Add(attached);
        var guard = new PathGuard([ws["Documents"]], attachments);

        // A relative path is resolved under the first root.
        Assert.Equal(ws[Path.Combine("Documents", "تقارير")], guard.Resolve("تقارير"));
        // An attached file outside every root is allowed, but a sibling in the same folder is
        // refused.
        Assert.Equal(attached, guard.Resolve(attached));
        Assert.Throws<ToolArgumentException>(() => guard.Resolve(Path.Combine(elsewhere.Path, "other.xlsx")));
        Assert.Throws<ToolArgumentException>(() => guard.Resolve(Path.Combine("..", "secret.txt")));
        // Documents2 shares its prefix with the root Documents, so this fails unless roots are
        // compared as whole folders.
        Assert.Throws<ToolArgumentException>(() => guard.Resolve(ws[Path.Combine("Documents2", "a.txt")]));
    }

    /// <summary>
    /// Matching is by whole words: a longer word built on the approve stem stays Unclear, a negated
    /// approve is Reject, and empty input is Unclear.
    /// </summary>
    [Theory]
    [InlineData("وافقت", SpokenAnswer.Approve)]
    [InlineData("إي، تمام.", SpokenAnswer.Approve)]
    [InlineData("OK", SpokenAnswer.Approve)]
    [InlineData("لا", SpokenAnswer.Reject)]
    [InlineData("لا ما موافق", SpokenAnswer.Reject)]
    [InlineData("مو موافق", SpokenAnswer.Reject)]
    [InlineData("موافقين عليه الاسبوع الجاي", SpokenAnswer.Unclear)]
    [InlineData("", SpokenAnswer.Unclear)]
    public void SpokenApprovalIsClassifiedByWholeWords(string heard, SpokenAnswer expected) =>
        Assert.Equal(expected, ApprovalPhrases.Classify(heard));

    [Fact]
    public void AttachingTheSameFileTwiceAddsItOnce()
    {
        var attachments = new Attachments();
        var changes = 0;
        attachments.Changed += (_, _) => changes++;

        Assert.True(attachments.Add(ws["a.xlsx"]));
        // Paths compare case-insensitively; the duplicate returns false, raises no Changed event,
        // and the list keeps the first spelling.
        Assert.False(attachments.Add(ws["A.XLSX"]));
        Assert.Equal(1, changes);
        Assert.Equal([ws["a.xlsx"]], attachments.Files);
    }
}
