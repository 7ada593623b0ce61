using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VsGoToMarket.Services;

/// <summary>
///     Build the release notes markdown
/// </summary>
internal static class ReleaseNotesBuilder
{
    /// <summary>
    ///     Add the bug fixes section to the markdown file
    /// </summary>
    public static string BuildBugFixes(Index index, int level)
    {
        StringBuilder sb = new();
        // Bug fixes are read from content/_bugfixes.json beside the index file. With no such file
        // there is no section at all, not even the footer line.
        string filePath = Path.Combine(Path.GetDirectoryName(index.FullPath), "content", "_bugfixes.json");
        if (!File.Exists(filePath))
        {
            return string.Empty;
        }

        JObject json = JObject.Parse(Helpers.ReadFile(filePath));
        List<Tuple<string, string>> issues = [];

        if (json["issues"] is JArray issuesArray)
        {
            foreach (JToken issue in issuesArray)
            {
                // An issue without a "preview" value counts as level 1. A value that is not an
                // integer makes int.Parse throw.
                var issuesLevel = int.Parse(issue["preview"]?.ToString() ?? "1");

                if (level == 0)
                {
                    // If the level is 0, then we are rendering bug fixes for the RTM
                    if (index is { IsPreview: true } && issuesLevel > index.Level)
                    {
                        // Do not render if the level is greater than the index level
                        continue;
                    }
                }
                else if (issuesLevel != level)
                {
                    // If the level is not 0, then we are rendering bug fixes for a specific preview
                    // Only render if the level matches the specified level
                    continue;
                }

                string bugTitle = issue["title"]?.ToString().TrimEnd('.');
                string bugURL = issue["url"]?.ToString();
                issues.Add(new Tuple<string, string>(bugTitle, bugURL));
            }
        }

        if (issues.Count > 0)
        {
            sb.AppendLine("\r\n### Top user-reported bug fixes");

            foreach (Tuple<string, string> issue in issues)
            {
                sb.AppendLine($"- [{issue.Item1}]({issue.Item2})");
            }
        }

        // The "full list" line is written even when no issue matched, with a reference-style link
        // whose target must be defined elsewhere in the document.
        sb.AppendLine();
        sb.AppendLine("📣 See the full list of all the user-reported [bug fixes][bugfixes] that made it into this release.");
        sb.AppendLine();

        // TrimStart removes the leading line break of the heading so the section starts flush.
        return sb.ToString().TrimStart();
    }
}
