/*
 * Writes releasenotes.md and a media folder into a temporary directory prepared by
 * ContentFileHelpers, then returns the markdown path. The markdown opens with front matter holding
 * the version and release date, followed by headings for the product year and the update. Each
 * area from FeatureGroupingService gets a section, each feature a collapsible details block built
 * from MarkdownProcessingService output, and a fixed footer closes the file. Media are copied flat
 * into the media folder, with .mp4 sources swapped for .gif, to match the "media/" prefix and the
 * .mp4-to-.gif rewrite of the feature text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace VsGoToMarket.Services;

/// <summary>
/// Builds markdown release notes for the IDE "What's New on Visual Studio" tab.
/// Uses relative media paths and content grouped by area in releasenotes.md.
/// </summary>
internal static class IdeReleaseNotesBuilder
{
    private const string MediaPrefix = "media/";
    private const string MediaFolderName = "media";

    public static string Write(Index index)
    {
        string tempDir = ContentFileHelpers.PrepareTempDirectory(index, "releasenotes-ide");
        CopyMediaFiles(index, Path.Combine(tempDir, MediaFolderName));

        string markdown = BuildMarkdown(index);
        string filePath = Path.Combine(tempDir, "releasenotes.md");
        File.WriteAllText(filePath, markdown);
        return filePath;
    }

    internal static void CopyMediaFiles(Index index, string mediaDir)
    {
        Helpers.RecreateDirectory(mediaDir);

        foreach (Feature feature in index.ReleaseNotes)
        {
            // Distinct removes repeats only within one feature. Files are copied by bare file name
            // with overwrite on, so when two sources share a name the one copied last is kept.
            foreach (string mediaFile in feature.GetMediaFiles().Distinct())
            {
                // An .mp4 reference is served by the .gif beside it, so clip.mp4 becomes clip.gif.
                // A source file that does not exist is skipped without error.
                string sourcePath = Path.GetExtension(mediaFile) == ".mp4" ? Path.ChangeExtension(mediaFile, ".gif") : mediaFile;
                if (!File.Exists(sourcePath))
                {
                    continue;
                }

                File.Copy(sourcePath, Path.Combine(mediaDir, Path.GetFileName(sourcePath)), true);
            }
        }
    }

    private static string BuildMarkdown(Index index)
    {
        var sb = new StringBuilder();
        AppendHeader(sb, index);

        foreach (IGrouping<string, Feature> area in FeatureGroupingService.GroupAndSortFeatures(index.ReleaseNotes, index.Config))
        {
            AppendArea(sb, index, area);
        }

        AppendFooter(sb);
        return sb.ToString();
    }

    internal static void AppendHeader(StringBuilder sb, Index index)
    {
        sb.AppendLine("---");
        sb.AppendLine($"version: {index.Version.Major}.{index.Version.Minor}");
        // The front matter carries the date as normalized by FormatReleaseDate, while the visible
        // "Released on" line below repeats the raw string.
        sb.AppendLine("release-date: " + FormatReleaseDate(index.ReleaseDate));
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("# Visual Studio " + GetProductYear(index));
        sb.AppendLine();
        sb.AppendLine("## Update " + GetUpdateLabel(index));
        sb.AppendLine();
        sb.AppendLine("Released on **" + index.ReleaseDate + "**.");
        sb.AppendLine();
    }

    private static void AppendArea(StringBuilder sb, Index index, IGrouping<string, Feature> group)
    {
        sb.AppendLine("### " + group.Key);
        sb.AppendLine();

        // Features in an area are ordered by the level in which they were first introduced.
        // OrderBy is stable, so ties keep their grouped order.
        foreach (Feature feature in group.OrderBy(f => index.FeatureFirstIntroducedIn(f).Level))
        {
            AppendFeature(sb, index, feature);
        }

        sb.AppendLine();
    }

    private static void AppendFeature(StringBuilder sb, Index index, Feature feature)
    {
        // Double quotes become single quotes so the description can sit in the title attribute,
        // where it is also HTML-encoded. The italic line below uses it unencoded.
        string descriptionEscaped = feature.Description.Replace("\"", "'");
        sb.AppendLine("<details>");
        sb.AppendLine("<summary><strong title=\"" + WebUtility.HtmlEncode(descriptionEscaped) + "\">" + WebUtility.HtmlEncode(feature.Title) + "</strong></summary>");
        sb.AppendLine();
        sb.AppendLine("*" + descriptionEscaped + "*");
        sb.AppendLine();

        // The "#### " prefix puts the feature's own subheadings under the "###" area heading, and
        // "media/" points at the folder filled by CopyMediaFiles.
        string content = MarkdownProcessingService.TransformFeatureMarkdown(index, feature, MediaPrefix, "#### ");
        string feedbackLinks = MarkdownProcessingService.GenerateFeedbackLinks(feature, "\n\n");
        if (!string.IsNullOrEmpty(feedbackLinks))
        {
            content += feedbackLinks;
        }

        // The transformed content uses bare \n line endings. Splitting it and adding each line
        // with AppendLine gives it the same line endings as the rest of the file.
        foreach (string line in content.Split(new[] { '\n' }))
        {
            sb.AppendLine(line);
        }

        if (!string.IsNullOrEmpty(feature.FeatureFlagName))
        {
            sb.AppendLine();
            sb.AppendLine("> [!NOTE]");
            sb.AppendLine("> This feature must be enabled under **Tools → Manage Preview Features**");
            sb.AppendLine();
        }

        sb.AppendLine("<br />");
        sb.AppendLine("</details>");
    }

    internal static void AppendFooter(StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("From our entire team, thank you for choosing Visual Studio! For the latest updates, resources, and news, check out the [Visual Studio Hub](https://aka.ms/vshub) and stay in touch.");
        sb.AppendLine();
        sb.AppendLine("**Happy coding!**<br />");
        sb.AppendLine("*The Visual Studio team*");
        sb.AppendLine();
        sb.AppendLine("<br />");
    }

    /// <summary>
    /// Example: major 17 gives "2022", 18 gives "2026", 19 gives "19", and a null Version gives an
    /// empty string.
    /// </summary>
    private static string GetProductYear(Index index) => index.Version?.Major switch
    {
        17 => "2022",
        18 => "2026",
        _ => index.Version?.Major.ToString() ?? string.Empty
    };

    private static string GetUpdateLabel(Index index)
    {
        var baseLabel = $"{index.Version.Major}.{index.Version.Minor}.{index.Level}";
        // Example: version 17.14 at level 2 gives "17.14.2". For a preview, the preview label
        // follows after a space, and TrimEnd removes that space when the label is empty.
        return index.IsPreview ? $"{baseLabel} {index.PreviewLabel}".TrimEnd() : baseLabel;
    }

    private static string FormatReleaseDate(string releaseDate)
    {
        // Text that parses under the invariant culture is rewritten as yyyy-MM-dd; any other text
        // is returned unchanged.
        if (!DateTime.TryParse(releaseDate, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out DateTime date))
        {
            return releaseDate;
        }

        return date.ToString("yyyy-MM-dd");
    }
}
