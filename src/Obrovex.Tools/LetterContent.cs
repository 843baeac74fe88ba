namespace Obrovex.Tools;

/// <summary>Everything a letter consists of — gathered first, formatted second.</summary>
public sealed record LetterContent(
    string Body,
    string Date,
    bool Basmala = true,
    string? Organization = null,
    string? Number = null,
    string? Recipient = null,
    string? Subject = null,
    string? Greeting = null,
    string? Closing = null,
    string? SignerName = null,
    string? SignerTitle = null,
    string? Attachments = null,
    string? CopiesTo = null,
    LetterTable? Table = null);
