using System.Windows.Threading;
using Obrovex.Core.Agent;

namespace Obrovex.App;

/// <summary>
/// يفتح شاشة الموافقة على واجهة سند، وينتظر جواب الموظف.
/// إذا ما جاوب خلال المهلة أو انلغت العملية، الجواب يعتبر رفض.
/// </summary>
public sealed class UiConfirmer : IConfirmer
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<ConfirmationRequest> _show;
    private readonly Action _hide;
    private TaskCompletionSource<bool>? _pending;

    /// <summary>90 ثانية — بعدها يعتبر الطلب مرفوض.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    public UiConfirmer(Dispatcher dispatcher, Action<ConfirmationRequest> show, Action hide)
    {
        _dispatcher = dispatcher;
        _show = show;
        _hide = hide;
    }

    public bool IsPending => _pending is { Task.IsCompleted: false };

    public async Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken ct)
    {
        // Continuations run asynchronously so an Answer on the UI thread does not resume the
        // waiting agent inline.
        var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the latest request is tracked, and Answer goes to it.
        _pending = pending;

        await _dispatcher.InvokeAsync(() => _show(request));
        try
        {
            using var reg = ct.Register(() => pending.TrySetResult(false));  // الموظف غيّر الفكرة
            // The delay ignores ct. Cancelling works through the registration, which gives false.
            var any = await Task.WhenAny(pending.Task, Task.Delay(Timeout, CancellationToken.None));
            // A timeout gives false.
            return ReferenceEquals(any, pending.Task) && pending.Task.Result;
        }
        finally
        {
            // Completing here makes a late Answer a no-op and IsPending false before the screen
            // hides.
            pending.TrySetResult(false);
            await _dispatcher.InvokeAsync(_hide);
        }
    }

    /// <summary>جواب الموظف — نعم أو لا.</summary>
    public void Answer(bool approved) => _pending?.TrySetResult(approved);
}
