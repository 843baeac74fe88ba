namespace Obrovex.Core.Speech
{
    /// <summary>Raw 16-bit mono PCM at its own sample rate.</summary>
    public sealed record SpeechAudio(byte[] Pcm, int SampleRate);
}
