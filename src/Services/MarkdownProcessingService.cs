/*
 * Turns a feature's markdown file into text ready to embed in release notes. The file is read,
 * ../media/ paths take the caller's prefix, and the front matter is cut through its closing "---".
 * Next, "### " headings take the caller's heading prefix. Then line endings, command links, video
 * names, bold option paths, learn links and key names in code spans are rewritten in turn. The
 * shorter overloads default the prefix to media/{Major}.{Minor}/ and the heading to "##### ".
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VsGoToMarket.Services;

/// <summary>
/// Transforms VS GoToMarket feature markdown files into standard markdown, replacing
/// the relative media paths (../media/) with the given media prefix.
/// </summary>
internal static class MarkdownProcessingService
{
    /// <summary>
    /// \r\n is tried before the single characters, so a CRLF pair becomes one \n rather than two.
    /// </summary>
    private static readonly Regex _lineEndingRegex = new Regex("\r\n|\n\r|\n|\r", RegexOptions.Compiled);
    private static readonly Regex _vscmdRegex = new Regex(@"\[(?<text>[^\]]+)]\((vscmd:[^\)]+)\)(\s?\{[^\}]+\})?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Replaces " &gt; " only between an earlier "**" and a later "**" with no asterisk in between.
    /// For example, "**Tools &gt; Options**" becomes "**Tools → Options**", while a bare &gt;
    /// elsewhere is kept.
    /// </summary>
    private static readonly Regex _optionsPathFixRegex = new Regex("(?<=\\*\\*[^*]*) \\> (?=[^*]*\\*\\*)", RegexOptions.Compiled);

    public static string TransformFeatureMarkdown(Index index, Feature feature)
    {
        return TransformFeatureMarkdown(index, feature, $"media/{index.Version.Major}.{index.Version.Minor}/", "##### ");
    }

    public static string TransformFeatureMarkdown(Index index, Feature feature, string mediaPrefix)
    {
        return TransformFeatureMarkdown(index, feature, mediaPrefix, "##### ");
    }

    public static string TransformFeatureMarkdown(Index index, Feature feature, string mediaPrefix, string subHeadingPrefix)
    {
        string content = Helpers.ReadFile(feature.FileName);
        string output = content.Replace("../media/", mediaPrefix);

        // Searching from index 3 passes over the opening "---" at the start of the file, and
        // adding 3 steps past the closing one.
        int start = output.IndexOf("---", 3, StringComparison.Ordinal) + 3;
        int length = output.Length - start;
        output = output.Substring(start, length).Replace("### ", subHeadingPrefix).Trim();

        output = _lineEndingRegex.Replace(output, "\n");
        output = _vscmdRegex.Replace(output, "<strong>${text}</strong>");
        output = output.Replace(".mp4", ".gif");
        output = _optionsPathFixRegex.Replace(output, " → ");
        output = output.Replace("https://learn.microsoft.com/", "/");
        output = AddKeyboardShortcutTags(output);

        return output;
    }

    internal static string AddKeyboardShortcutTags(string content)
    {
        var matches = _keyboardPattern.Matches(content).Cast<Match>().Reverse();
        foreach (Match match in matches)
        {
            string value = match.Value;
            var sb = new StringBuilder(value);

            // Words are wrapped from last to first so each insertion leaves the earlier match
            // indexes valid. For example, "`Ctrl+Shift+P`" becomes
            // "`<kbd>Ctrl</kbd>+<kbd>Shift</kbd>+<kbd>P</kbd>`".
            foreach (Match m in _keyboardWordRegex.Matches(value).Cast<Match>().Reverse())
            {
                sb.Insert(m.Index + m.Length, "</kbd>");
                sb.Insert(m.Index, "<kbd>");
            }

            string current = sb.ToString();
            int backtick = current.LastIndexOf('`');
            if (backtick > 0)
            {
                int k = backtick - 1;
                while (k >= 0 && char.IsWhiteSpace(current[k]))
                {
                    k--;
                }

                // A comma is not a word character, so a span such as "`Ctrl+,`" would leave it
                // bare. It is wrapped here unless the five characters before it already read
                // <kbd>.
                if (k >= 0 && current[k] == ',')
                {
                    bool alreadyKbd = k >= 5 && current.Substring(k - 5, 5) == "<kbd>";
                    if (!alreadyKbd)
                    {
                        sb.Insert(k + 1, "</kbd>");
                        sb.Insert(k, "<kbd>");
                    }
                }
            }

            // Drops the opening and closing backtick that every pattern match includes.
            string clean = sb.ToString().Substring(1, sb.Length - 2);
            clean = _normalizePlusSpacingRegex.Replace(clean, "</kbd>+<kbd>");
            // Replace converts every identical span at once, so a later match with the same text
            // finds nothing left to change.
            content = content.Replace(value, clean);
        }

        return content;
    }

    /// <summary>
    /// With both URLs, the ticket sentence is followed by the survey sentence. With only one URL,
    /// just that sentence is used. With neither, the result is empty and no prefix is added.
    /// </summary>
    public static string GenerateFeedbackLinks(Feature feature, string prefix)
    {
        string links = "";
        if (!string.IsNullOrEmpty(feature.DevComUrl))
        {
            links = prefix + "📣 *See [feature ticket](" + feature.DevComUrl + ") to share your feedback and continue the conversation.*";
            if (!string.IsNullOrEmpty(feature.SurveyUrl))
            {
                links += " *And [take this survey](" + feature.SurveyUrl + ") to help make the feature even better.*";
            }
        }
        else if (!string.IsNullOrEmpty(feature.SurveyUrl))
        {
            links = prefix + "📣 *Take [this survey](" + feature.SurveyUrl + ") to help make the feature even better.*";
        }

        return links;
    }

    private static readonly Regex _keyboardWordRegex = new Regex(@"[\w\.]+", RegexOptions.Compiled);
    // A code span that names a key; it opens only after an even number of backticks on its line,
    // so the text between two ordinary code spans is never taken for one.
    private static readonly Regex _keyboardPattern = new Regex(@"(?<=^[^`\n]*(`[^`\n]*`[^`\n]*)*)`(?=[^`]*\b(Ctrl|Shift|Alt|F(\d|11|12))\b)[^`]*`", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex _normalizePlusSpacingRegex = new Regex(@"</kbd>\s*\+\s*<kbd>", RegexOptions.Compiled);
}
