/*
 * Exposes three tools that change the machine's state: setting or muting the master output volume,
 * and scheduling or aborting a Windows shutdown or restart. Volume goes through NAudio's default
 * multimedia render endpoint, while both shutdown tools launch shutdown.exe through the shared
 * RunShutdown helper and judge success by its exit code. A shutdown or restart is scheduled
 * DelaySeconds ahead, which leaves time for cancel_shutdown to abort it with "/a".
 */
using System.Text.Json;
using Obrovex.Core.Tools;
using NAudio.CoreAudioApi;

namespace Obrovex.Tools;

/// <summary>Sets the computer's master output volume, or mutes it.</summary>
public sealed class VolumeTool : ITool
{
    public ToolSpec Spec { get; } = new(
        "set_volume",
        "يغيّر مستوى صوت الحاسبة أو يكتمه.",
        RiskLevel.Reversible,
        Schema.Object([
            ("percent", Schema.Integer("المستوى من 0 إلى 100")),
            ("mute", Schema.Boolean("true للكتم، false لإلغاء الكتم"))]));

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        var percent = ToolArgs.OptionalInt(args, "percent", 0, 100);
        var mute = ToolArgs.OptionalBool(args, "mute");
        // Either argument alone is enough; when both are given, the level is set first and the
        // mute state second.
        if (percent is null && mute is null)
            throw new ToolArgumentException("حدد المستوى أو الكتم.");

        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var endpoint = device.AudioEndpointVolume;

        // The endpoint takes a scalar between 0 and 1, so percent 35 becomes 0.35f.
        if (percent is { } p) endpoint.MasterVolumeLevelScalar = p / 100f;
        if (mute is { } m)     endpoint.Mute = m;

        // The level is read back from the device rather than echoed from the input, so the reply
        // is also correct when only mute changed; a scalar of 0.347 rounds to 35.
        var current = (int)Math.Round(endpoint.MasterVolumeLevelScalar * 100f);
        // A muted endpoint reports only the mute, not the level.
        return Task.FromResult(ToolOutcome.Ok(endpoint.Mute ? "الصوت مكتوم." : $"الصوت هسه {current}٪."));
    }
}

/// <summary>Schedules a shutdown or restart. Flagged high-risk: it closes apps and drops the user.</summary>
public sealed class ShutdownTool : ITool
{
    /// <summary>Short grace period so the user can think again and run cancel_shutdown.</summary>
    public const int DelaySeconds = 60;

    public ToolSpec Spec { get; } = new(
        "shutdown_computer",
        $"يطفي الحاسبة أو يعيد تشغيلها بعد {DelaySeconds} ثانية (يمكن إلغاؤه بـ cancel_shutdown).",
        RiskLevel.Sensitive,
        Schema.Object([("action", Schema.String("نوع العملية", "shutdown", "restart"))],
        required: "action"));

    /// <summary>
    /// Validation runs here as well, so a bad action is rejected before the confirmation prompt is
    /// shown.
    /// </summary>
    public string DescribeForConfirmation(JsonElement args) => Action(args) == "restart"
        ? $"راح أعيد تشغيل الحاسبة بعد {DelaySeconds} ثانية. احفظ شغلك."
        : $"راح أطفي الحاسبة بعد {DelaySeconds} ثانية. احفظ شغلك.";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        // "/r" restarts and "/s" shuts down; "/t" sets the delay in seconds.
        var flag = Action(args) == "restart" ? "/r" : "/s";
        var exit = RunShutdown($"{flag} /t {DelaySeconds}");
        return Task.FromResult(exit == 0
            ? ToolOutcome.Ok($"راح تنطفي بعد {DelaySeconds} ثانية. قل «الغي الإطفاء» إذا غيّرت رأيك.")
            : ToolOutcome.Fail("ويندوز رفض أمر الإطفاء."));
    }

    private static string Action(JsonElement args)
    {
        var action = ToolArgs.RequiredString(args, "action");
        if (action is not ("shutdown" or "restart"))
            throw new ToolArgumentException("العملية لازم تكون shutdown أو restart.");
        return action;
    }

    internal static int RunShutdown(string arguments)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("shutdown.exe", arguments) { CreateNoWindow = true, UseShellExecute = false };
        using var process = System.Diagnostics.Process.Start(psi)!;
        process.WaitForExit(10_000);
        return process.ExitCode;
    }
}

/// <summary>Cancels a scheduled shutdown.</summary>
public sealed class CancelShutdownTool : ITool
{
    public ToolSpec Spec { get; } = new(
        "cancel_shutdown",
        "يلغي إطفاء أو إعادة تشغيل مجدولة.",
        RiskLevel.Reversible,
        Schema.Empty());

    public string DescribeForConfirmation(JsonElement args) => "";

    public Task<ToolOutcome> ExecuteAsync(JsonElement args, CancellationToken ct)
    {
        // A nonzero exit from "/a" is reported to the user as no pending shutdown.
        var exit = ShutdownTool.RunShutdown("/a");
        return Task.FromResult(exit == 0 ? ToolOutcome.Ok("انلغى الإطفاء.") : ToolOutcome.Fail("ماكو إطفاء مجدول حتى ألغيه."));
    }
}
