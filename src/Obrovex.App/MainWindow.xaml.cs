/*
 * Runs the assistant's chat window. Typed text and recorded speech both end in SubmitAsync, which
 * runs the agent on a worker thread, turns tool events into transcript steps, adds the reply and
 * may speak it. The constructor wires a tool registry rooted in the workspace folder, a Gemini
 * client reached directly or through an account server, speech services, a UI confirmer and an
 * audit log into one AgentRunner. A tool needing approval shows a panel that F8, the buttons or a
 * spoken phrase can answer. _run marks the single request in flight, and Esc or the stop button
 * cancel playback, approval, run, transcription and recording together.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Obrovex.Core.Agent;
using Obrovex.Core.Audit;
using Obrovex.Core.Brain;
using Obrovex.Core.Profile;
using Obrovex.Core.Safety;
using Obrovex.Core.Speech;
using Obrovex.Core.Tools;
using Obrovex.Gemini;
using Obrovex.Tools;

namespace Obrovex.App;

public partial class MainWindow
{
    private readonly AgentRunner _agent;
    private readonly IBrainSession _brain;
    private readonly ISpeechToText _stt;
    private readonly ITextToSpeech _tts;
    private readonly UiConfirmer _confirmer;
    private readonly GeminiClient _client;
    private readonly AccountStore? _account;
    /// <summary>
    /// Bound to Transcript as its ItemsSource in the constructor, so Add only has to append here
    /// for a line to appear.
    /// </summary>
    private readonly ObservableCollection<ChatLine> _lines = [];
    /// <summary>
    /// Field initializers run before the constructor body, so the settings are already loaded when
    /// the workspace, models and server are read below.
    /// </summary>
    private readonly ObrovexSettings _settings = ObrovexSettings.LoadOrCreate();
    private readonly ProfileStore _profile = new(ObrovexSettings.DataFolder);
    private readonly Attachments _attachments = new();
    private readonly AudioRecorder _recorder = new();
    private readonly AudioPlayer _player = new();
    /// <summary>
    /// Non-null only while SubmitAsync is running a request, and cleared in its finally block.
    /// SubmitAsync, SubmitTypedAsync and StopListeningAsync read it as the busy flag, and
    /// StopEverything cancels through it.
    /// </summary>
    private CancellationTokenSource? _run;
    // Esc cancels the transcription in flight and puts a fresh one here.
    private CancellationTokenSource _hearing = new();

    public MainWindow()
    {
        InitializeComponent();
        Transcript.ItemsSource = _lines;
        // The workspace folder is created before the tools that are rooted in it are built.
        Directory.CreateDirectory(_settings.ResolvedWorkspace);

        // أدوات منفصلة في مجلد عمل واحد. سند ما يلمس أي شي بره.
        var registry = new ToolRegistry(DefaultTools.Create(
            DefaultTools.UserFolders(_settings.ResolvedWorkspace, _attachments), AppCatalog.ForCurrentUser(), TimeProvider.System, backupFolder: Path.Combine(ObrovexSettings.DataFolder, "backups"), profile: _profile, attachments: _attachments));

        // مفتاح المطور يذوب بالإعدادات → نرايح البرنامج المركزي. الطريقتان نفس الشي بالنسبة الك.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        // In direct mode _account stays null, and OnAccount, SignIn and ShowBrainError test for
        // that null to skip every account step.
        if (ObrovexSettings.Direct)
        {
            _client = new GeminiClient(http, ObrovexSettings.ReadApiKey);
        }
        else
        {
            _account = new AccountStore(ObrovexSettings.DataFolder, _settings.Server, http);
            _client = GeminiClient.ViaServer(http, _settings.Server, _account.Token);
        }

        // The system prompt is a lambda, so it is built when the session calls it and reflects the
        // profile and attachments of that moment, not those at startup.
        _brain = new GeminiBrainSession(_client, _settings.AgentModel, () => SystemPrompt.For(_profile.Current, _profile.HasForm, _attachments.Files), registry.Specs);

        // المرفقات تتبدّل من نافذة ثانية ومن أداة بنفسها. لازم الشريط يواكب الحالة، مو الزر يدوياً.
        _attachments.Changed += (_, _) => Dispatcher.InvokeAsync(ShowAttachments);

        _stt = new GeminiSpeechToText(_client, _settings.SpeechModel);
        _tts = new GeminiTextToSpeech(_client, _settings.TtsModel, _settings.TtsVoice);

        // The confirmer gets the Dispatcher and the show and hide callbacks, so the agent's worker
        // thread can drive the confirmation panel.
        _confirmer = new UiConfirmer(Dispatcher, ShowConfirmation, HideConfirmation);
        var audit = new FileAuditLog(Path.Combine(ObrovexSettings.DataFolder, "logs"));
        _agent = new AgentRunner(_brain, registry, _confirmer, audit);

        // Hitting the recording limit ends the recording through StopListeningAsync on the UI
        // thread, so the audio is transcribed just as if F9 had been pressed.
        _recorder.LimitReached += (_, _) => Dispatcher.InvokeAsync(StopListeningAsync);

        Add("سند", "هلا بيك. اضغط F9 وتكلّم، أو اكتب طلبك تحت.", "Obrovex");

        // The request in flight is cancelled and the audio devices are released when the window
        // closes.
        Closed += (_, _) => { _run?.Cancel(); _recorder.Dispose(); _player.Dispose(); };
        Loaded += (_, _) =>
        {
            // The login dialog opens only in account mode. Both dialogs are modal, so sign-in
            // comes before the profile form, and focus reaches InputBox only after both have
            // closed.
            if (_account is { SignedIn: false })
                SignIn();
            // البيانات الشخصية أول شغلة. سند ما يعرف الوزارة ولا الدائرة، ولازم يعرف قبل ما يكتب كتاب.
            if (_profile.Current is null)
                OpenProfile();
            InputBox.Focus();
        };
    }

    /// <summary>
    /// This is a preview (tunnelling) handler, so it sees keys before the focused control does. F8,
    /// Enter and Ctrl+L are only marked handled when their condition holds; otherwise they pass on
    /// to the control.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F9:
                e.Handled = true;
                await ToggleMicAsync();
                break;
            case Key.Escape:
                e.Handled = true;
                StopEverything();
                break;
            case Key.F8:
                // F8 approves only while a confirmation is pending; at any other time the key is
                // left for the focused control.
                if (!_confirmer.IsPending)
                    break;
                e.Handled = true;
                _confirmer.Answer(true);
                break;
            case Key.Enter:
                // Enter submits only from InputBox, so Enter on any other focused control keeps
                // its normal behaviour.
                if (!InputBox.IsKeyboardFocused)
                    break;
                e.Handled = true;
                await SubmitTypedAsync();
                break;
            case Key.L:
                // Modifiers must equal Control exactly, so Ctrl+Shift+L is not caught here.
                if (Keyboard.Modifiers != ModifierKeys.Control)
                    break;
                e.Handled = true;
                InputBox.Focus();
                break;
        }
    }

    private async void OnMic(object sender, RoutedEventArgs e) => await ToggleMicAsync();
    private async void OnSend(object sender, RoutedEventArgs e) => await SubmitTypedAsync();
    private void OnStop(object sender, RoutedEventArgs e) => StopEverything();
    private void OnProfile(object sender, RoutedEventArgs e) => OpenProfile();

    // الحساب — الدخول يتم من سند بدون مفاتيح. متى ما تسجّل وتعطى رخصة، يشتغل كل شي بدون إعدادات.
    private async void OnAccount(object sender, RoutedEventArgs e)
    {
        if (_account is null)
        {
            Add("سند", "سند شغال بمفتاح المطور مباشرة، بدون حساب.", "Obrovex");
            return;
        }
        if (!_account.SignedIn)
        {
            SignIn();
            return;
        }
        // This call uses CancellationToken.None, so Esc does not cut short the account lookup.
        var state = await _account.DescribeAsync(CancellationToken.None);
        // The dialog defaults to No. Choosing Yes signs out, and any other answer just posts the
        // account state to the transcript.
        if (MessageBox.Show(this, $"{_account.Email}\n\n{state}\n\nتريد تطلع من الحساب بهذي الحاسبة؟",
                "حسابي", MessageBoxButton.YesNo, MessageBoxImage.Information,
                MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == MessageBoxResult.Yes)
        {
            await _account.SignOutAsync();
            Add("سند", "طلعت من الحساب. ادخل مرة ثانية من زر «حسابي».", "Obrovex");
            return;
        }
        Add("سند", state, "Obrovex");
    }

    /// <summary>
    /// Returns true at once in direct mode. Otherwise it shows the modal login, passing reason as
    /// the explanation, and returns whether the dialog closed with true.
    /// </summary>
    private bool SignIn(string? reason = null)
    {
        if (_account is null)
            return true;
        var ok = new LoginWindow(_account, reason) { Owner = this }.ShowDialog() == true;
        if (ok)
            Add("سند", $"هلا بيك. دخلت بحساب {_account.Email}.", "Obrovex");
        else
            Add("سند", "حتى أشتغل لازم تدخل لحسابك من زر «حسابي». إذا ما عندك حساب سجّل من موقع سند.", "Error");
        return ok;
    }

    // السيشن انقطع — نفتح الدخول من جديد بدل ما نترك المستخدم بلا تفسير.
    private void ShowBrainError(BrainException ex)
    {
        // When the server requires sign-in, the stored login is forgotten and the login reopens
        // with the error text as its reason. In direct mode the same error is only shown in the
        // transcript.
        if (ex.SignInRequired && _account is not null)
        {
            _account.Forget();
            SignIn(ex.Message);
            return;
        }
        Add("سند", ex.Message, "Error");
    }

    // الرفع ما يمر بالوكيل — هذا تصرف ناشئ عن زر واضح من الموظف، مو شي يقرره سند.
    private void OnAttach(object sender, RoutedEventArgs e)
    {
        // Files picked here and files dropped on the window both go through AttachFiles. Dropped
        // files pass no filter, so the extension check lives there.
        var dialog = new OpenFileDialog
        {
            Title = "أرفق ملف لسند",
            Filter = "ملفات اكسل ووورد (*.xlsx;*.docx;*.txt)|*.xlsx;*.xls;*.docx;*.txt",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) == true)
            AttachFiles(dialog.FileNames);
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Only file drops are taken; any other dragged data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            AttachFiles(files);
    }

    private void OnClearAttachments(object sender, RoutedEventArgs e) => _attachments.Clear();

    /// <summary>
    /// Each file is judged on its own, so one rejected file does not stop the rest. The extension
    /// is lower-cased first, so "Report.XLSX" passes as ".xlsx". When _attachments.Add returns
    /// false, nothing is posted. The strip itself is updated through the Changed event, not here.
    /// </summary>
    private void AttachFiles(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            if (!AttachableExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                Add("سند", $"«{name}» نوعه ما أتعامل وياه. أكدر أفتح اكسل (xlsx) ووورد (docx) ونص (txt).", "Error");
                continue;
            }
            if (_attachments.Add(file))
                Add("سند", $"أرفقت «{name}». كلّي شنو تريد أسوي بيه.", "Obrovex");
        }
    }

    private void ShowAttachments()
    {
        var files = _attachments.Files;
        // With two files a.xlsx and b.docx, the text becomes the label followed by "a.xlsx،
        // b.docx", joined by the Arabic comma. With none, the strip collapses.
        AttachStrip.Visibility = files.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        AttachText.Text = "المرفقات: " + string.Join("، ", files.Select(Path.GetFileName));
    }

    // بدونها ما نكدر نكتب كتاب رسمي لجهة.
    private void OpenProfile()
    {
        var window = new ProfileWindow(_profile) { Owner = this };
        // A cancelled dialog, or a saved result with no profile, returns silently.
        if (window.ShowDialog() != true)
            return;
        var profile = _profile.Current;
        if (profile is null)
            return;
        Add("سند", $"تمام {profile.FullName}، حفظت معلوماتك{(_profile.HasForm ? " وفورما دائرتك" : "")}. كتبك راح تطلع باسمك.", "Obrovex");
    }

    private void OnApprove(object sender, RoutedEventArgs e) => _confirmer.Answer(true);
    private void OnReject(object sender, RoutedEventArgs e) => _confirmer.Answer(false);

    private async Task ToggleMicAsync()
    {
        // A second press of F9 or the mic button stops the recording and sends it for
        // transcription.
        if (_recorder.IsRecording)
        {
            await StopListeningAsync();
            return;
        }
        if (!AudioRecorder.HasMicrophone)
        {
            Add("سند", "ما لكيت مايكروفون موصول بالحاسبة.", "Error");
            return;
        }
        // Any reply still playing is stopped before recording starts.
        _player.Stop();
        try
        {
            // If the recorder fails to start, the error is posted and the button and status stay
            // in their idle state.
            _recorder.Start();
        }
        catch (Exception ex)
        {
            Add("سند", "ما كدرت أشغّل المايك: " + ex.Message, "Error");
            return;
        }
        // The Tag marks recording; StopListeningAsync and StopEverything set it back to null.
        MicButton.Tag = "Recording";
        SetStatus("أسمعك… اضغط F9 لما تخلص", "Amber");
    }

    private async Task StopListeningAsync()
    {
        // Returns early when nothing is recording, so a limit event that arrives after the user
        // already stopped does nothing.
        if (!_recorder.IsRecording)
            return;
        MicButton.Tag = null;
        byte[] wav;
        try
        {
            wav = await _recorder.StopAsync();
        }
        catch (Exception ex)
        {
            Add("سند", "صار خلل بالتسجيل: " + ex.Message, "Error");
            SetStatus("جاهز", "Approve");
            return;
        }
        // An empty recording is not sent for transcription.
        if (wav.Length == 0)
        {
            SetStatus("التسجيل قصير، عيده", "Muted");
            return;
        }

        SetStatus("أفهم كلامك…", "Amber");
        // موافقة صوتية بنت محادثة جديدة ما راح تلقى الموافقة إطلاقاً. لازم نفس الجلسة تستمر.
        if (!_confirmer.IsPending && _run is null)
            _client.NewTurn();
        string heard;
        // The token is captured before the await. StopEverything replaces _hearing, so the catch
        // filter must test this token to tell an Esc during this transcription from any other
        // cancellation.
        var hearing = _hearing.Token;
        try
        {
            // Esc cancels the transcription, so nothing heard after it is submitted.
            heard = await _stt.TranscribeWavAsync(wav, hearing);
        }
        catch (OperationCanceledException) when (hearing.IsCancellationRequested)
        {
            // After a cancel, the status keeps the stopped state that StopEverything set.
            return;
        }
        catch (BrainException ex)
        {
            ShowBrainError(ex);
            SetStatus("جاهز", "Approve");
            return;
        }

        if (string.IsNullOrWhiteSpace(heard))
        {
            SetStatus("ما سمعت كلام واضح، عيده", "Muted");
            return;
        }
        // While a confirmation is pending, the speech is taken as the answer rather than as a new
        // request.
        if (_confirmer.IsPending)
        {
            HandleSpokenAnswer(heard);
            return;
        }
        await SubmitAsync(heard);
    }

    private void HandleSpokenAnswer(string heard)
    {
        Add("أنت", heard, "User");
        // Anything classified as neither approval nor rejection prompts the user again, and the
        // confirmation stays pending.
        switch (ApprovalPhrases.Classify(heard))
        {
            case SpokenAnswer.Approve:
                _confirmer.Answer(true);
                break;
            case SpokenAnswer.Reject:
                _confirmer.Answer(false);
                break;
            default:
                Add("سند", "ما فهمت. كول «وافقت» أو «لا».", "Obrovex");
                break;
        }
    }

    private async Task SubmitTypedAsync()
    {
        var text = InputBox.Text.Trim();
        if (text.Length == 0)
            return;
        // The box is cleared before submitting, so the text is gone even if SubmitAsync turns it
        // away as busy.
        InputBox.Clear();
        // Typed text starts a new turn, unless a run is active: SubmitAsync turns it away then,
        // and the run keeps its turn.
        if (_run is null)
            _client.NewTurn();
        await SubmitAsync(text);
    }

    private async Task SubmitAsync(string text)
    {
        if (_run is not null)
        {
            Add("سند", "لحظة، بعدني أشتغل على الطلب السابق. اضغط Esc لإيقافه.", "Obrovex");
            return;
        }
        Add("أنت", text, "User");
        _run = new CancellationTokenSource();
        SetStatus("أشتغل…", "Amber");
        // Progress is created on the UI thread, so ShowStep runs on that thread even though the
        // agent reports from Task.Run.
        var progress = new Progress<AgentEvent>(ShowStep);
        try
        {
            var token = _run.Token;
            // The agent runs off the UI thread so the window stays responsive. The same token both
            // cancels the run and is passed into it.
            var result = await Task.Run(() => _agent.RunAsync(text, progress, token), token);
            // A blank reply is shown as the short "تم." instead of an empty line.
            var reply = string.IsNullOrWhiteSpace(result.Reply) ? "تم." : result.Reply;
            Add("سند", reply, "Obrovex");
            // Speech is awaited inside the try with the run's token, so an Esc during synthesis
            // lands in the cancellation catch and posts the stopped message.
            await SpeakAsync(reply, token);
        }
        catch (OperationCanceledException)
        {
            Add("سند", "وقّفت.", "Obrovex");
        }
        catch (BrainException ex)
        {
            ShowBrainError(ex);
        }
        catch (Exception ex)
        {
            Add("سند", "صار خطأ غير متوقع: " + ex.Message, "Error");
        }
        finally
        {
            // Clearing _run here, whatever the outcome, lets the next request start and sets the
            // status back to ready.
            _run.Dispose();
            _run = null;
            SetStatus("جاهز", "Approve");
        }
    }

    private async Task SpeakAsync(string text, CancellationToken ct)
    {
        // When speaking replies is turned off in the settings, nothing is synthesized and the
        // status is not touched.
        if (!_settings.SpeakReplies)
            return;
        try
        {
            SetStatus("أحچي…", "Amber");
            // Only BrainException is caught below, so a cancellation here reaches the caller.
            // SubmitAsync reports that cancellation as stopped, while ShowConfirmation passes
            // CancellationToken.None and discards the task.
            var audio = await _tts.SynthesizeAsync(text, ct);
            _player.Play(audio);
        }
        catch (BrainException ex)
        {
            // النطق ميزة إضافية. إذا ما اشتغل ما راح نخرب الجواب اللي انكتب.
            SetStatus("النطق ما اشتغل: " + ex.Message, "Muted");
        }
    }

    // نفس الزر الأحمر. الصوت أوقف، والموافقة المعلّقة ترفض، والتسجيل ينقطع، والطلب يُلغى.
    private void StopEverything()
    {
        _player.Stop();
        _confirmer.Answer(false);
        _run?.Cancel();
        // The current hearing token is cancelled and replaced at once, so a transcription waiting
        // on it stops and the next one gets a token that is not cancelled.
        _hearing.Cancel();
        _hearing = new CancellationTokenSource();
        if (_recorder.IsRecording)
        {
            MicButton.Tag = null;
            // The recording is stopped but its audio is discarded and never transcribed.
            _ = _recorder.StopAsync();
        }
        SetStatus("وقّفت", "Muted");
    }

    private void ShowStep(AgentEvent e)
    {
        // Tool names missing from StepNames are shown as is. For example, ToolSucceeded for
        // "move_file" gives "✓ نقل ملف", and for an unknown "x" it gives "✓ x".
        var name = StepNames.GetValueOrDefault(e.ToolName, e.ToolName);
        var line = e.Kind switch
        {
            AgentEventKind.ToolStarted => $"⏳ {name}",
            AgentEventKind.ToolSucceeded => $"✓ {name}",
            AgentEventKind.ToolFailed => $"✗ {name}: {e.Text}",
            AgentEventKind.ToolRejected => $"⊘ {name}: انلغى بدون موافقة",
            _ => name,
        };
        // الحالة ما تنضاف لسجل المحادثة.
        if (e.Kind != AgentEventKind.ToolStarted)
            Add("", line, "Step");
    }

    private void ShowConfirmation(ConfirmationRequest request)
    {
        ConfirmText.Text = request.Details;
        ConfirmPanel.Visibility = Visibility.Visible;
        // The approve button takes focus; since focus is then off InputBox, Enter is not caught as
        // a submit.
        ApproveButton.Focus();
        // نقرأ ما نعرضه بالضبط. أي شي ثاني بيفسد الثقة بكل القراءات الثانية.
        _ = SpeakAsync(request.Details + " توافق؟", CancellationToken.None);
        // النطق يكتب حالته أول ما يبدي، فحالة الموافقة تنكتب بعده حتى تبقى ظاهرة.
        SetStatus("أنتظر موافقتك", "Danger");
    }

    private void HideConfirmation()
    {
        ConfirmPanel.Visibility = Visibility.Collapsed;
        // Focus goes back to InputBox once the panel hides, so typing can continue.
        InputBox.Focus();
    }

    private void Add(string who, string text, string kind)
    {
        _lines.Add(new ChatLine(who, text, kind));
        // Scrolling after each append keeps the newest line in view. The kind values passed in are
        // "User", "Error", "Step" and the assistant's kind.
        Scroller.ScrollToEnd();
    }

    private void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        // FindResource throws when the key is missing, so every brushKey passed in must be a
        // defined resource; the keys used here are Amber, Approve, Muted and Danger.
        StatusDot.Fill = (Brush)FindResource(brushKey);
    }

    // شنو يقوله سند لما يشتغل. ما نعرض الأداة الخام لأنها إنجليزي بحت.
    private static readonly Dictionary<string, string> StepNames = new()
    {
        ["open_app"] = "تشغيل برنامج",
        ["list_windows"] = "قراءة النوافذ",
        ["focus_window"] = "تبديل النافذة",
        ["get_datetime"] = "معرفة الوقت",
        ["set_volume"] = "ضبط الصوت",
        ["shutdown_computer"] = "إطفاء الحاسبة",
        ["cancel_shutdown"] = "إلغاء الإطفاء",
        ["find_files"] = "البحث عن ملفات",
        ["open_file"] = "فتح ملف",
        ["read_file"] = "قراءة ملف",
        ["create_folder"] = "إنشاء مجلد",
        ["move_file"] = "نقل ملف",
        ["recycle_file"] = "حذف إلى السلة",
        ["word_create_letter"] = "كتابة كتاب رسمي",
        ["word_format"] = "تنسيق مستند Word",
        ["word_update_letter"] = "تعديل الكتاب",
        ["word_edit"] = "تعديل داخل الكتاب",
    };

    /// <summary>
    /// The entries are lower-case with a leading dot, matching Path.GetExtension after
    /// ToLowerInvariant in AttachFiles; ".xls" is accepted here as well.
    /// </summary>
    private static readonly string[] AttachableExtensions = [".xlsx", ".xls", ".docx", ".txt"];
}
