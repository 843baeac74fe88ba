namespace Obrovex.App;

/// One line of the transcript.
public sealed record ChatLine(string Who, string Text, string Kind);
