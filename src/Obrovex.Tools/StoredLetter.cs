/*
 * Immutable record that keeps a letter's content and page options together with a text hash,
 * compared by value.
 */
namespace Obrovex.Tools;

public sealed record StoredLetter(LetterContent Letter, PageOptions Page, string TextHash);
