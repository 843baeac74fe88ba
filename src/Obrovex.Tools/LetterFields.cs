/*
 * Turns a tool's JSON arguments into an updated letter and page setup, and publishes the argument
 * names and schemas that a caller can offer for editing. Merge starts from the existing
 * LetterContent and PageOptions and overwrites a field only when its key is present in args.
 * Omitted keys keep their earlier values, while a present but blank key clears the field.
 * LetterTables reads the table and reports whether one was supplied, and only then is the table
 * replaced.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

internal static class LetterFields
{
    /// <summary>
    /// Fallback wording for the greeting and closing; the schema descriptions for those two fields
    /// name the same text as their default.
    /// </summary>
    public const string DefaultGreeting = "تحية طيبة...";
    public const string DefaultClosing = "مع التقدير";

    public static (LetterContent Letter, PageOptions Page) Merge(
        JsonElement args, LetterContent letter, PageOptions page)
    {
        // Body is the one text field that cannot be cleared: a blank body arrives as null and
        // falls back to the current body, whereas every other field below stores the null.
        Field("body", v => letter = letter with { Body = v ?? letter.Body });
        Field("recipient", v => letter = letter with { Recipient = v });
        Field("subject", v => letter = letter with { Subject = v });
        Field("organization", v => letter = letter with { Organization = v });
        Field("number", v => letter = letter with { Number = v });
        Field("signer_name", v => letter = letter with { SignerName = v });
        Field("signer_title", v => letter = letter with { SignerTitle = v });
        Field("greeting", v => letter = letter with { Greeting = v });
        Field("closing", v => letter = letter with { Closing = v });
        Field("attachments", v => letter = letter with { Attachments = v });
        Field("copies_to", v => letter = letter with { CopiesTo = v });
        // A null from OptionalBool keeps the existing flag, so basmala changes only when it is
        // given; the page flags below follow the same rule.
        letter = letter with { Basmala = ToolArgs.OptionalBool(args, "basmala") ?? letter.Basmala };
        var (hasTable, table) = LetterTables.Read(args);
        if (hasTable) letter = letter with { Table = table };
        // The first argument pairs page_border with Border and the second pairs page_numbers with
        // PageNumbers.
        page = new PageOptions(
            ToolArgs.OptionalBool(args, "page_border") ?? page.Border,
            ToolArgs.OptionalBool(args, "page_numbers") ?? page.PageNumbers);
        return (letter, page);

        // Closes over args and does nothing when args is not a JSON object or lacks the key;
        // otherwise it passes the string value to apply, with empty or whitespace-only text turned
        // into null.
        void Field(string name, Action<string?> apply)
        {
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out _)) return;
            var value = ToolArgs.OptionalString(args, name);
            apply(string.IsNullOrWhiteSpace(value) ? null : value);
        }
    }

    /// <summary>
    /// Formats the clock's local date as day/month/four-digit year without zero padding, using the
    /// invariant culture so the machine's locale has no effect; day 5 of month 3 renders as 5/3/
    /// followed by the year.
    /// </summary>
    public static string Today(TimeProvider clock) =>
        clock.GetLocalNow().ToString("d/M/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Name and schema pairs for the table and for every argument Merge reads; the keys must match
    /// the strings that Merge passes to Field and OptionalBool.
    /// </summary>
    public static readonly (string, JsonObject)[] Editable =
    [
        ("body", Schema.String("نص الكتاب بالعربية الفصحى فقط، فقرة في كل سطر. بدون عامية. لا ترسم جدولاً بالنص: استعمل table")),
        ("table", LetterTables.Schema()),
        ("recipient", Schema.String("الجهة المرسل إليها مع «إلى/»، مثل: إلى/ قسم المخازن")),
        ("subject", Schema.String("الموضوع مع «م/»، مثل: م/ صرف مواد")),
        ("organization", Schema.String("اسم الجهة المصدِرة أعلى يمين الكتاب، سطر لكل مستوى. فقط إذا ذكره المستخدم")),
        ("number", Schema.String("رقم الكتاب إذا ذكره المستخدم، وإلا يُترك فارغاً للتعبئة اليدوية")),
        ("signer_name", Schema.String("اسم الموقّع كما ذكره المستخدم")),
        ("signer_title", Schema.String("صفة الموقّع أو منصبه")),
        ("greeting", Schema.String("التحية، الافتراضي: تحية طيبة...")),
        ("closing", Schema.String("الخاتمة، الافتراضي: مع التقدير")),
        ("attachments", Schema.String("المرفقات إن وجدت")),
        ("copies_to", Schema.String("جهات «نسخة منه إلى»، جهة في كل سطر")),
        ("basmala", Schema.Boolean("البسملة أعلى الكتاب، الافتراضي نعم")),
        ("page_border", Schema.Boolean("إطار حول الصفحة")),
        ("page_numbers", Schema.Boolean("ترقيم الصفحات")),
    ];
}
