using System.Windows.Media;

namespace IxroVio.Data;

/// <summary>
/// The glyph to actually print for an emoji a person typed as an icon.
///
/// Whether it prints is answered by whether the system emoji font has a glyph for
/// every character in it. The answer for each string is asked once and remembered.
///
/// Zero-width joiners and variation selectors only decorate or combine the characters
/// around them, so they are not looked up on their own.
/// </summary>
public static class Glyphs
{
    private const string Fallback = "📦";

    private static readonly Dictionary<string, string> Known = new();
    private static GlyphTypeface? _emojiFont;

    public static string Drawable(string emoji)
    {
        if (string.IsNullOrWhiteSpace(emoji)) return Fallback;
        // The cache is static and shared, so reads and writes are locked together. Each string's
        // answer is worked out once.
        lock (Known)
        {
            if (Known.TryGetValue(emoji, out var done)) return done;

            var drawable = CanDraw(emoji) ? emoji : Fallback;
            Known[emoji] = drawable;
            return drawable;
        }
    }

    private static bool CanDraw(string emoji)
    {
        try
        {
            _emojiFont ??= Font();
            // With no emoji font found, every emoji is treated as drawable.
            if (_emojiFont is null) return true; // cannot tell, so do not make one up

            for (var i = 0; i < emoji.Length;)
            {
                var value = char.ConvertToUtf32(emoji, i);
                // A character outside the basic plane takes two chars, a surrogate pair, so the
                // index steps past both halves and the code point is looked up only once.
                i += char.IsHighSurrogate(emoji[i]) ? 2 : 1;

                // They decorate or combine the base; they are not glyphs of their own.
                if (value is 0x200D or 0xFE0E or 0xFE0F) continue;

                if (!_emojiFont.CharacterToGlyphMap.ContainsKey(value)) return false;
            }
            return true;
        }
        catch (Exception)
        {
            // Any failure while checking counts as drawable, and that answer is cached like any
            // other.
            return true;
        }
    }

    private static GlyphTypeface? Font()
    {
        foreach (var name in new[] { "Segoe UI Emoji", "Segoe UI Symbol" })
        {
            try
            {
                if (new Typeface(name).TryGetGlyphTypeface(out var f)) return f;
            }
            catch (Exception)
            {
            }
        }
        return null;
    }
}
