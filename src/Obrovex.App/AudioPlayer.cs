using System.IO;
using NAudio.Wave;
using Obrovex.Core.Speech;

namespace Obrovex.App;

/// Plays spoken answers: raw 16-bit mono PCM at the audio's own sample rate.
public sealed class AudioPlayer : IDisposable
{
    private WaveOut? _output;

    /// Replaces whatever is still playing.
    public void Play(SpeechAudio audio)
    {
        // Disposes the previous output before a new one is created.
        Stop();

        var stream = new RawSourceWaveStream(new MemoryStream(audio.Pcm), new WaveFormat(audio.SampleRate, 16, 1));

        _output = new WaveOut();
        _output.Init(stream);
        // Frees the PCM stream whether playback ends on its own or through Stop.
        _output.PlaybackStopped += (_, _) => stream.Dispose();
        _output.Play();
    }

    public void Stop()
    {
        _output?.Stop();
        _output?.Dispose();
        _output = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
