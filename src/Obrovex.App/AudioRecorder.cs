using System.IO;
using NAudio.Wave;

namespace Obrovex.App;

/// Microphone → 16 kHz mono WAV.
///
/// 16 kHz is plenty for speech while keeping the upload small.
public sealed class AudioRecorder : IDisposable
{
    public static readonly TimeSpan MaxLength = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan MinLength = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// 16000 samples × 2 bytes × 1 channel = 32,000 bytes a second. The 30 s cap is therefore about
    /// 960,000 bytes plus the header.
    /// </summary>
    private static readonly WaveFormat Format = new(16000, 16, 1);

    private WaveIn? _input;
    private MemoryStream? _buffer;
    private WaveFileWriter? _writer;
    private TaskCompletionSource<byte[]>? _done;

    public bool IsRecording => _input is not null;

    public static bool HasMicrophone => WaveIn.DeviceCount > 0;

    /// Raised while the recording is at or past MaxLength, so the listener
    /// can stop it.
    public event EventHandler? LimitReached;

    public void Start()
    {
        if (IsRecording) return;

        _buffer = new MemoryStream();
        _writer = new WaveFileWriter(_buffer, Format);
        // This keeps the awaiting code from running inside NAudio's RecordingStopped callback.
        _done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        _input = new WaveIn { WaveFormat = Format, BufferMilliseconds = 100 };
        _input.DataAvailable += OnData;
        _input.RecordingStopped += OnStopped;
        _input.StartRecording();
    }

    /// The recording as a WAV file, or an empty array when it was only a blip.
    public Task<byte[]> StopAsync()
    {
        if (_input is null || _done is null)
            return Task.FromResult(Array.Empty<byte>());

        var result = _done.Task;
        _input.StopRecording();
        return result;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        _writer?.Write(e.Buffer, 0, e.BytesRecorded);

        // This fires on every buffer, about every 100 ms, until recording stops. Listeners may get
        // it more than once.
        if (_writer is not null && _writer.TotalTime >= MaxLength)
            LimitReached?.Invoke(this, EventArgs.Empty);
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        var length = _writer?.TotalTime ?? TimeSpan.Zero;
        // Disposing the writer finalises the WAV header. ToArray still works on the closed
        // MemoryStream.
        _writer?.Dispose();

        // Clips shorter than 400 ms come back as an empty array.
        var bytes = length >= MinLength ? _buffer?.ToArray() ?? [] : [];

        _input?.Dispose();
        _input = null;
        _writer = null;
        _buffer = null;

        if (e.Exception is not null)
            _done?.TrySetException(e.Exception);
        else
            _done?.TrySetResult(bytes);
    }

    public void Dispose()
    {
        _input?.Dispose();
    }
}
