/*
 * Converts text into SpeechAudio, asynchronously and with cancellation.
 */
namespace Obrovex.Core.Speech
{
    public interface ITextToSpeech
    {
        Task<SpeechAudio> SynthesizeAsync(string text, CancellationToken ct);
    }
}
