using System.Text;

namespace BigPuzzleSDK;

/// The longest a synced text can be, in UTF-8 bytes.
internal static class SyncedText
{
    internal const int MaxBytes = 16 * 1024;

    /// `text`, cut so that it is no longer than MaxBytes and so that there
    /// is no half a character at the end, exactly the same way for every
    /// PC. `cut` says whether something was cut.
    internal static string Fit(string text, out bool cut)
    {
        cut = false;
        // Null and empty text both become "", never cut.
        if (string.IsNullOrEmpty(text)) return "";
        if (Encoding.UTF8.GetByteCount(text) <= MaxBytes) return text;

        var sb = new StringBuilder();
        int used = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // A surrogate pair is taken whole, so no half character is left at the end; a lone
            // high surrogate at the end is taken alone.
            int take = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
            string piece = text.Substring(i, take);
            i += take - 1;
            int size = Encoding.UTF8.GetByteCount(piece);
            // The loop stops at the first piece that does not fit, so the kept text is a prefix of
            // the input.
            if (used + size > MaxBytes) break;
            sb.Append(piece);
            used += size;
        }
        cut = true;
        return sb.ToString();
    }
}
