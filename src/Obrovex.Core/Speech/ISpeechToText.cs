/*
 * Converts a WAV byte array into text, asynchronously and with cancellation.
 */
namespace Obrovex.Core.Speech
{
    public interface ISpeechToText
    {
        Task<string> TranscribeWavAsync(byte[] wav, CancellationToken ct);
    }
}
