using System.Net;
using System.Text.RegularExpressions;

namespace CylaVan.Services;

/// <summary>
/// Makes descriptions from source metadata presentable.
///
/// A description can arrive as one flat run of text with HTML tags left in it. This turns
/// the tags back into the line breaks, bullets and paragraph spacing the source intended,
/// and decodes the entities that hide inside text that looked plain.
/// </summary>
public static class DescriptionText
{
    private static readonly Regex LineBreak =
        new(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BlockEnd =
        new(@"<\s*/\s*(p|div|h[1-6]|ul|ol|blockquote)\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ListItem =
        new(@"<\s*li(\s[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ListEnd =
        new(@"<\s*/\s*li\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex AnyTag =
        new(@"<\s*[/!a-zA-Z][^>]*>", RegexOptions.Compiled);

    private static readonly Regex SpaceRuns = new(@"[ \t\u00A0]{2,}", RegexOptions.Compiled);
    private static readonly Regex LineEdges = new(@"[ \t]*\n[ \t]*", RegexOptions.Compiled);
    /// <summary>
    /// Three or more newlines shrink to two, so a paragraph gap is never more than one blank line.
    /// </summary>
    private static readonly Regex BlankRuns = new(@"\n{3,}", RegexOptions.Compiled);

    public static string Clean(string? text)
    {
        // Null, empty and whitespace-only input all give "", never null.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Every line ending becomes "\n" first, because the line rules below match only "\n".
        var c = text.Replace("\r\n", "\n").Replace('\r', '\n');

        // Only a description that actually contains markup or entities pays for the tag
        // handling; the plain majority costs nothing.
        if (c.IndexOf('<') >= 0 || c.IndexOf('&') >= 0)
        {
            c = LineBreak.Replace(c, "\n");
            c = BlockEnd.Replace(c, "\n\n");
            // Each opening li starts a new line with a bullet, while its closing tag just
            // disappears.
            c = ListItem.Replace(c, "\n• ");
            c = ListEnd.Replace(c, "");
            // Runs after the br, block and li rules so their newlines and bullets survive; only
            // tags that start with a letter, "/" or "!" match, so a lone "<" in text such as "a <
            // b" is kept.
            c = AnyTag.Replace(c, "");

            // Decoding comes after tag removal, so an encoded "&lt;b&gt;" ends up as the visible
            // text "<b>" instead of being stripped as a tag.
            c = WebUtility.HtmlDecode(c);
        }

        // Entities can introduce whitespace the tags never had: a decoded "&nbsp;" or
        // "&#160;" is a non-breaking space. Collapsing runs only after the decode catches
        // it all in one place.
        c = SpaceRuns.Replace(c.Replace('\u00A0', ' '), " ");
        c = LineEdges.Replace(c, "\n");
        c = BlankRuns.Replace(c, "\n\n");

        return c.Trim();
    }

    /// <summary>
    /// Null rather than an empty string, for callers that key off whether a description
    /// exists at all.
    /// </summary>
    public static string? CleanOrNull(string? text)
    {
        var cleaned = Clean(text);
        return cleaned.Length == 0 ? null : cleaned;
    }
}
