/*
 * Three static checkers for official Arabic letters. FormalArabic reports the first listed
 * colloquial word it finds in the text. OfficialTerms rewrites a LetterContent: it moves routing
 * lines from the organization to the recipient and corrects the commander title. LetterChecks
 * returns a question for the user when the letter has placeholders or an incomplete leave request.
 * The letter tools call Normalize first and then run the other two checks on its result.
 */
using System.Text.RegularExpressions;
using Obrovex.Core.Safety;

namespace Obrovex.Tools;

public static class FormalArabic
{
    /// <summary>
    /// Order matters here: the first entry found is the one returned. Some entries are two-word
    /// phrases.
    /// </summary>
    private static readonly string[] Colloquial = { "اللي", "هسه", "هسة", "شلون", "شنو", "اكو", "أكو", "ماكو", "هواية", "يمعود", "خوش", "چ", "گ", "دا يصير", "حتى نكدر" };

    public static string? FindColloquial(string text)
    {
        // The padding spaces let a word at the very start or end of the text still match the
        // space-delimited search below.
        var t = " " + ArabicText.Normalize(text) + " ";
        foreach (var w in Colloquial)
        {
            // Each entry goes through the same ArabicText.Normalize call as the text, so both
            // sides are compared in the same form.
            var n = ArabicText.Normalize(w);
            // A one-character entry counts anywhere, even inside a word. Longer entries need a
            // space on both sides, so a word touching punctuation is not matched.
            if (n.Length == 1 ? t.Contains(n) : t.Contains(" " + n + " "))
                return w;
        }
        // Null means no listed word was found. The returned value is the list entry as written,
        // not its normalized form.
        return null;
    }
}

public static partial class OfficialTerms
{
    // الشرطان يمنعان قلب "الأمر" و"أمر الحفظ".
    [GeneratedRegex(@"(?<!\p{L})[اأ]مر(?=\s+(?:ال)?(?:فوج|لواء|وحدة|سرية|كتيبة|فرقة|قاطع|مفرزة|فصيل|تشكيل|معسكر|موقع|دورة|مدرسة|قوة)(?!\p{L}))")]
    private static partial Regex CommanderTypo();

    /// <summary>
    /// For example, Organization "X\r\nبواسطة Y" becomes Organization "X" and Recipient "R\nبواسطة
    /// Y", and an organization left with only whitespace becomes null. The base record comes from
    /// LetterTables.Rescue, but Recipient, the signer fields and CopiesTo are taken from the
    /// incoming letter, so they replace Rescue's values for those fields.
    /// </summary>
    public static LetterContent Normalize(LetterContent letter)
    {
        // "بواسطة" سطر إحالة يضعه النموذج في المنظمة، ومكانه المرسل إليه.
        var org = (letter.Organization ?? "").Replace("\r", "").Split('\n');
        var via = org.Where(IsRouting).ToList();
        var organization = string.Join("\n", org.Where(l => !IsRouting(l)));
        // With no routing lines the recipient is kept as is, even when null. Otherwise blank
        // entries, including a null recipient, are dropped before joining.
        var to = via.Count == 0 ? letter.Recipient : string.Join("\n", new[] { letter.Recipient }.Concat(via).Where(l => !string.IsNullOrWhiteSpace(l)));
        return LetterTables.Rescue(letter) with
        {
            Organization = string.IsNullOrWhiteSpace(organization) ? null : organization,
            Recipient = FixCommanderTitle(to),
            SignerName = FixCommanderTitle(letter.SignerName),
            SignerTitle = FixCommanderTitle(letter.SignerTitle),
            CopiesTo = FixCommanderTitle(letter.CopiesTo),
        };
    }

    /// <summary>
    /// Leading whitespace is ignored and the comparison is ordinal, so only a line beginning with
    /// that exact word counts as routing.
    /// </summary>
    private static bool IsRouting(string line) => line.TrimStart().StartsWith("بواسطة", StringComparison.Ordinal);

    // الآمر يُكتب بالمد لا بألف مجردة ولا بهمزة على الألف.
    internal static string? FixCommanderTitle(string? s) => s is null ? null : CommanderTypo().Replace(s, "آمر");
}

public static partial class LetterChecks
{
    /// <summary>
    /// Matches placeholder runs: four or more dots, two or more ellipsis characters, or three or
    /// more underscores. Three plain dots are allowed.
    /// </summary>
    [GeneratedRegex(@"\.{4,}|…{2,}|_{3,}")]
    private static partial Regex Blanks();

    [GeneratedRegex(@"[إا]جازة\s+(?:سنوية|اعتيادية|مرضية|زمنية|طارئة|دراسية|[أا]مومة)|منح[يه]?\s+[إا]جازة|طلب\s+[إا]جازة")]
    private static partial Regex LeaveRequest();

    [GeneratedRegex(@"يوم|[أا]يام|[أا]سبوع|شهر|ساع[ةا]")]
    private static partial Regex Duration();

    /// <summary>
    /// Accepts a numeric pair such as 15/3 or 12-3, or a day number followed by a month name,
    /// optionally with من between them.
    /// </summary>
    [GeneratedRegex(@"\d{1,4}\s*[/\-]\s*\d{1,2}|\d{1,2}\s+(?:من\s+)?(?:كانون|شباط|آذار|اذار|نيسان|[أا]يار|حزيران|تموز|آب|اب|[أا]يلول|تشرين|الشهر|يناير|فبراير|مارس|[أا]بريل|مايو|يونيو|يوليو|[أا]غسطس|سبتمبر|[أا]كتوبر|نوفمبر|ديسمبر)")]
    private static partial Regex StartDate();

    public static string? FindMissing(LetterContent letter)
    {
        // Placeholders and leave keywords are searched in subject, recipient and body together,
        // but the duration and start date must appear in the body itself.
        var all = $"{letter.Subject}\n{letter.Recipient}\n{letter.Body}";
        // Placeholders are checked first, so a letter with both problems gets only the placeholder
        // question.
        if (Blanks().IsMatch(all))
            return "الكتاب ناقص معلومات وما أريد أترك بيه فراغات. كلّي التفاصيل الناقصة وأكمله.";
        // A leave request passes only when the body has both a duration word and a start date.
        // Missing either one returns the same question.
        if (LeaveRequest().IsMatch(all) && (!Duration().IsMatch(letter.Body) || !StartDate().IsMatch(letter.Body)))
            return "حتى أكتب كتاب الإجازة: شكد مدتها، ومن أي تاريخ تبدي؟";
        return null;
    }
}
