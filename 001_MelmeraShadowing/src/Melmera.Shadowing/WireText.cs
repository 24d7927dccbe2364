using System.Globalization;
using System.Text;

namespace Melmera.Shadowing;

/// <summary>
/// Sanitisation for text that crosses the shadow wire. Everything arriving from the peer
/// is treated as hostile and reduced to printable content before use.
/// </summary>
public static class WireText
{
    /// <summary>
    /// Removes invisible and disruptive characters, then truncates by character count.
    /// </summary>
    /// <remarks>
    /// Removed: carriage return, control and format characters (such as ESC, BELL, ZWSP, LTR/RTL
    /// marks, bidi overrides and byte-order marks), private-use characters, unassigned code
    /// points, and unpaired surrogates. They are stripped silently rather than substituted, so
    /// character counting and truncation stay predictable.
    ///
    /// Kept: every other character, surrogate pairs together, plus tab and line feed.
    ///
    /// Truncation is by character count rather than UTF-8 byte count, and a surrogate pair is
    /// never split across the boundary.
    /// </remarks>
    public static string StripInvisible(string? text, int maxChars)
    {
        // Null, empty or a non-positive limit all yield an empty string.
        if (string.IsNullOrEmpty(text) || maxChars <= 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(text.Length, maxChars));
        // The limit is checked against output length, so stripped characters do not count toward
        // maxChars.
        for (var index = 0; index < text.Length && builder.Length < maxChars; index++)
        {
            var character = text[index];

            // Line feed and tab are the only control characters kept.
            if (character == '\n' || character == '\t')
            {
                builder.Append(character);
                continue;
            }

            // Carriage return is dropped.
            if (character == '\r')
            {
                continue;
            }

            if (char.IsHighSurrogate(character))
            {
                // A surrogate pair travels whole or not at all.
                if (index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                {
                    // If the pair would exceed the limit, the loop stops rather than emit half a
                    // pair; for example, with maxChars 5 and 4 characters already kept, it stops
                    // here.
                    if (builder.Length + 2 > maxChars)
                    {
                        break;
                    }
                    builder.Append(character).Append(text[index + 1]);
                    index++;
                }
                // A high surrogate without a following low surrogate is dropped.
                continue;
            }

            if (char.IsLowSurrogate(character))
            {
                // A low surrogate reaching this point has no high surrogate before it, so it is
                // unpaired.
                continue;
            }

            // Categories are taken per UTF-16 unit, so only BMP characters reach this check; pairs
            // were handled above.
            switch (char.GetUnicodeCategory(character))
            {
                case UnicodeCategory.Control:
                case UnicodeCategory.Format:
                // Private-use characters are displayable only through a private font, and
                // unassigned code points have no displayable form at all; both are stripped.
                case UnicodeCategory.PrivateUse:
                case UnicodeCategory.OtherNotAssigned:
                    continue;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }
}
