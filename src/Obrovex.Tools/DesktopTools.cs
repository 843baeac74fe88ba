using System.Diagnostics;
using System.Text.Json;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>Opens a program by the name the employee says. Only a certain match is started.</summary>
public sealed class OpenAppTool : ITool
{
    private readonly AppCatalog apps;

    public OpenAppTool(AppCatalog apps)
    {
        this.apps = apps;
    }

    public ToolSpec Spec { get; } = new(
        "open_app",
        "يشغّل برنامجاً باسمه كما يقوله الموظف، مثل الوورد أو الحاسبة. إذا الاسم غير أكيد يرجع أقرب الأسماء حتى تسأل الموظف.",
        RiskLevel.Safe,
        Schema.Object([("name", Schema.String("اسم البرنامج"))], "name"));

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var name = ToolArgs.RequiredString(args, "name");
        var found = apps.Find(name);
        if (found.Count == 0)
            return Task.FromResult(ToolOutcome.Fail($"ما لكيت برنامج اسمه «{name}»."));

        // A built-in, or a Start Menu label that is the name said, is certain. Anything looser
        // starts nothing and goes back as a short list.
        if (found.Count > 1 || ArabicText.Normalize(found[0].Label) != ArabicText.Normalize(name))
            return Task.FromResult(ToolOutcome.Fail(
                $"ما متأكد أي برنامج تقصد بـ«{name}». الأقرب: {string.Join("، ", found.Select(m => m.Label))}. اسأل الموظف أيهم."));

        Process.Start(new ProcessStartInfo(found[0].Target) { UseShellExecute = true });
        return Task.FromResult(ToolOutcome.Ok($"اشتغل {found[0].Label}."));
    }
}

/// <summary>The titles of the open windows, a line each.</summary>
public sealed class ListWindowsTool : ITool
{
    public ToolSpec Spec { get; } = new(
        "list_windows",
        "يرجع عناوين النوافذ المفتوحة على الشاشة.",
        RiskLevel.Safe,
        Schema.Empty());

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var titles = Native.VisibleWindows().Select(w => w.Title).ToList();
        // Titles are what is on screen, so they go back as outside content.
        return Task.FromResult(titles.Count == 0
            ? ToolOutcome.Ok("ماكو نوافذ مفتوحة.")
            : ToolOutcome.Content(string.Join("\n", titles)));
    }
}

/// <summary>Brings the one window whose title holds the words said to the front.</summary>
public sealed class FocusWindowTool : ITool
{
    public ToolSpec Spec { get; } = new(
        "focus_window",
        "يجيب نافذة مفتوحة لقدام الشاشة بجزء من عنوانها، ويرجعها إذا كانت مصغّرة.",
        RiskLevel.Safe,
        Schema.Object([("title", Schema.String("جزء من عنوان النافذة"))], "title"));

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var title = ToolArgs.RequiredString(args, "title");
        var wanted = ArabicText.Normalize(title);
        var matches = Native.VisibleWindows().Where(w => ArabicText.Normalize(w.Title).Contains(wanted)).ToList();
        if (matches.Count == 0)
            return Task.FromResult(ToolOutcome.Fail($"ما لكيت نافذة عنوانها بيه «{title}»."));
        if (matches.Count > 1)
            return Task.FromResult(ToolOutcome.Fail(
                $"أكو {matches.Count} نوافذ تطابق «{title}»: {string.Join("، ", matches.Select(w => w.Title))}. اسأل الموظف أيها."));

        Native.BringToFront(matches[0].Handle);
        return Task.FromResult(ToolOutcome.Ok($"صارت «{matches[0].Title}» قدام."));
    }
}

/// <summary>Today's date and the time now, from the clock the program runs on.</summary>
public sealed class DateTimeTool : ITool
{
    private static readonly string[] Weekdays = ["الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت"];
    private readonly TimeProvider clock;

    public DateTimeTool(TimeProvider clock)
    {
        this.clock = clock;
    }

    public ToolSpec Spec { get; } = new(
        "get_datetime",
        "يرجع تاريخ اليوم ويومه والساعة هسه على حاسبة الموظف.",
        RiskLevel.Safe,
        Schema.Empty());

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var now = clock.GetLocalNow();
        // Gregorian with Western digits, the same date a letter carries.
        return Task.FromResult(ToolOutcome.Ok(
            $"اليوم {Weekdays[(int)now.DayOfWeek]} {LetterFields.Today(clock)}، والساعة {now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)}."));
    }
}
