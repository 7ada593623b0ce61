using System.IO;
using System.Linq;
using System.Text;
using VsGoToMarket.Services;

namespace VsGoToMarket
{
    /// <summary>
    /// Writes the release-notes page of an index and prepares the What's New files of a pull
    /// request, each into its own temp folder.
    /// </summary>
    class ContentWriter
    {
        /// <summary>
        /// Writes the release notes with their media beside them and returns the page's path. The
        /// page has the shape of the IDE release notes, with each feature under its own heading.
        /// </summary>
        public string WriteReleaseNotes(Index index)
        {
            string tempDir = ContentFileHelpers.PrepareTempDirectory(index, "releasenotes");
            // TransformFeatureMarkdown points the media at "media/<major>.<minor>/".
            IdeReleaseNotesBuilder.CopyMediaFiles(index, Path.Combine(tempDir, "media", $"{index.Version.Major}.{index.Version.Minor}"));

            var sb = new StringBuilder();
            IdeReleaseNotesBuilder.AppendHeader(sb, index);

            foreach (IGrouping<string, Feature> area in FeatureGroupingService.GroupAndSortFeatures(index.ReleaseNotes, index.Config))
            {
                sb.AppendLine("### " + area.Key);
                sb.AppendLine();

                foreach (Feature feature in area)
                {
                    sb.AppendLine("#### " + feature.Title);
                    sb.AppendLine();
                    sb.AppendLine("*" + feature.Description + "*");
                    sb.AppendLine();
                    sb.AppendLine(MarkdownProcessingService.TransformFeatureMarkdown(index, feature) + MarkdownProcessingService.GenerateFeedbackLinks(feature, "\n\n"));
                    sb.AppendLine();
                }
            }

            // The bug-fix section's last line links the "bugfixes" reference that follows it.
            string bugFixes = ReleaseNotesBuilder.BuildBugFixes(index, 0);
            if (bugFixes.Length > 0)
            {
                sb.Append(bugFixes);
                sb.AppendLine($"[bugfixes]: https://developercommunity.visualstudio.com/search?space=8&stateGroup=closed&ftype=problem&q=fixed+in%3A+{index.Version.Major}.{index.Version.Minor}");
            }

            IdeReleaseNotesBuilder.AppendFooter(sb);

            string filePath = Path.Combine(tempDir, "releasenotes.md");
            File.WriteAllText(filePath, sb.ToString());
            return filePath;
        }

        /// <summary>
        /// Lays out the index, the pages of its latest features and their media as in the source,
        /// so that the pages' "../media/" links still resolve, and returns the folder.
        /// </summary>
        public string PrepareWhatsNew(Index index)
        {
            string tempDir = ContentFileHelpers.PrepareTempDirectory(index, "whatsnew");
            string contentDir = Path.Combine(tempDir, "content");
            Directory.CreateDirectory(contentDir);
            File.Copy(index.FullPath, Path.Combine(tempDir, index.FileName), true);

            Feature[] features = FeatureGroupingService.GetLatestFeatures(index).ToArray();

            foreach (Feature feature in features)
            {
                File.Copy(feature.FileName, Path.Combine(contentDir, Path.GetFileName(feature.FileName)), true);
            }

            // A page's media folder sits beside its content folder, where its "../media/" links point.
            foreach (string mediaDir in features.Select(f => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f.FileName), "..", "media")))
                                                .Distinct()
                                                .Where(Directory.Exists))
            {
                ContentFileHelpers.CopyDirectory(mediaDir, Path.Combine(tempDir, "media"), true);
            }

            return tempDir;
        }
    }
}
