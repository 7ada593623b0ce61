/*
 * Runs the authoring checks for a Feature and returns them as error-list tasks. GetErrors drains
 * five rule groups in a fixed order (front matter, raw text, images, links, then everything else),
 * so front-matter problems list first. Each group is a lazy iterator yielding Error items with a
 * file, message, optional character offset and optional severity. Front-matter checks stop after
 * one error when the headers failed to parse. The thumbnail check opens the image file to measure
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Markdig.Syntax;
using Microsoft.VisualStudio.Shell;

namespace VsGoToMarket
{
    internal static class Validator
    {
        /// <summary>
        /// Returns a filled List rather than a lazy sequence, so callers can enumerate it more than
        /// once.
        /// </summary>
        public static IEnumerable<ErrorTask> GetErrors(this Feature feature)
        {
            var errors = new List<ErrorTask>();
            errors.AddRange(ValidateFrontMatter(feature));
            errors.AddRange(ValidateMarkdown(feature));
            errors.AddRange(ValidateImages(feature));
            errors.AddRange(ValidateLinks(feature));
            errors.AddRange(ValidateMisc(feature));

            return errors;
        }

        private static IEnumerable<Error> ValidateMisc(Feature feature)
        {
            // A check to see if the file is referenced in any of the .yml file ins the content directory
            var ymlFiles = new FileInfo(feature.FileName).Directory.Parent.EnumerateFiles("*.yml",
                SearchOption.TopDirectoryOnly);

            // With no .yml files there, the reference check is skipped and nothing is reported.
            if (ymlFiles.Any())
            {
                var isUsed = false;

                foreach (var ymlFile in ymlFiles)
                {
                    // Compares whole lines, ignoring case: "- a.md" matches, but "  - a.md" or "-
                    // a.md " does not.
                    if (File.ReadLines(ymlFile.FullName).Contains(
                            "- " + Path.GetFileName(feature.FileName),
                            StringComparer.OrdinalIgnoreCase)
                        )
                    {
                        isUsed = true;
                        break;
                    }
                }

                if (!isUsed)
                {
                    // The last enumerated .yml file only serves as an example name in the message.
                    var yml = ymlFiles.Last().Name;
                    yield return new Error(
                        feature.FileName,
                        $"The markdown file isn't referenced in any .yml file such as {yml}");
                }
            }

            // Make sure headers are '###'
            var headers = feature.Markdown.Descendants<HeadingBlock>();
            // Each heading at another level, such as ## or ####, yields its own error at the
            // heading's start.
            foreach (var header in headers)
            {
                if (header.Level != 3)
                {
                    yield return new Error(feature.FileName, "Only level 3 headers are allowed", header.Span.Start);
                }
            }
        }

        private static IEnumerable<Error> ValidateLinks(Feature feature)
        {
            var links = feature.Markdown.Descendants<Markdig.Syntax.Inlines.LinkInline>().Where(l => !l.IsImage);

            foreach (var link in links)
            {
                // The "> 0" test means a URL starting with "/en-us/" is not flagged, and a null
                // Url compares false.
                if (link.Url?.IndexOf("/en-us/", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    yield return new Error(
                        feature.FileName,
                        "Links shouldn't contain localized parts (en-us). It's usually safe to simply remove them from the URL, but check to make sure.",
                        link.UrlSpan.Start);
                }
            }
        }

        private static IEnumerable<Error> ValidateMarkdown(Feature feature)
        {
            // Matches two spaces not touching a line break. Trailing "a  \r\n" (a markdown hard
            // break) and a two-space indent are not matched. "a  b" matches at index 1, and a
            // four-space indent matches once.
            var regex = new Regex(@"(?<![\r\n])[ ]{2}(?![\r\n])");

            // Offsets here are indexes into RawText, not into the parsed markdown.
            foreach (Match match in regex.Matches(feature.RawText))
            {
                yield return new Error(feature.FileName, "Double space found", match.Index, TaskErrorCategory.Warning);
            }

            // The greedy pattern runs from the first quote to the last on a line, so a line with
            // two quoted words gives one message.
            var quoteRegex = new Regex("\"([^\r\n]+)\"");

            foreach (Match match in quoteRegex.Matches(feature.RawText))
            {
                yield return new Error(
                    feature.FileName,
                    "Quote (\") found in text. Use bold and italic instead",
                    match.Index,
                    TaskErrorCategory.Message);
            }
        }

        private static IEnumerable<Error> ValidateImages(Feature feature)
        {
            var images = feature.Markdown.Descendants<Markdig.Syntax.Inlines.LinkInline>().Where(l => l.IsImage);

            foreach (var image in images)
            {
                // A null Url gives an empty extension and so fails the check below; ".PNG" passes
                // because case is ignored.
                var ext = Path.GetExtension(image.Url ?? string.Empty);
                if (!ext.Equals(".png", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    yield return new Error(
                        feature.FileName,
                        $"Only PNG and MP4 files allowed ({image.Url})",
                        image.UrlSpan.Start);
                }

                // Runs independently of the type check, so a missing .gif yields two errors.
                if (!feature.MakeAbsolute(image.Url).Exists)
                {
                    yield return new Error(
                        feature.FileName,
                        $"Image '{image.Url}' could not be found on disk",
                        image.UrlSpan.Start);
                }
            }
        }

        private static IEnumerable<Error> ValidateFrontMatter(Feature feature)
        {
            if (feature.FrontMatterMalformed)
            {
                yield return new Error(
                    feature.FileName,
                    "Could not parse headers. They must be in valid YAML format. Make sure there is a space after each colon");
                // Ends only this group; the other groups in GetErrors still run.
                yield break;
            }

            if (string.IsNullOrWhiteSpace(feature.Title))
            {
                yield return new Error(feature.FileName, "'title' must be set");
            }

            // A null title is reported only once, by the check above; these two warnings need a
            // title.
            if (feature.Title?.Length > 50)
            {
                yield return new Error(
                    feature.FileName,
                    "'title' should not be longer than 50 characters to not wrap into multiple lines",
                    TaskErrorCategory.Warning);
            }

            if (feature.Title?.TrimEnd()?.EndsWith(".") == true)
            {
                yield return new Error(
                    feature.FileName,
                    "'title' must not end with a period",
                    TaskErrorCategory.Warning);
            }

            if (string.IsNullOrWhiteSpace(feature.Description))
            {
                yield return new Error(feature.FileName, "'description 'must be set");
            }

            // Needs a letter followed by at least one letter, digit or hyphen: "my-feature"
            // passes, "a" and "9x" fail.
            if (string.IsNullOrWhiteSpace(feature.FeatureID)
                || !Regex.IsMatch(feature.FeatureID, @"^[a-z][a-z0-9\-]+$", RegexOptions.IgnoreCase))
            {
                yield return new Error(
                    feature.FileName,
                    "'featureId' is required and must start with a letter, and contain only alphanumeric characters.");
            }

            if (string.IsNullOrWhiteSpace(feature.Author))
            {
                yield return new Error(feature.FileName, "'author' must be set");
            }

            // The lookup uses the dictionary's default comparer, which is case-sensitive, so
            // "debugging" fails.
            if (string.IsNullOrWhiteSpace(feature.Area) || !Areas.List.ContainsKey(feature.Area))
            {
                yield return new Error(feature.FileName, "'area' must be set to one of the valid values");
            }

            // A missing header gives null and is allowed; only a present but blank value is
            // reported.
            if (feature.FeatureFlagName?.Trim() == string.Empty)
            {
                yield return new Error(feature.FileName, "'featureFlagName' must have a value or be removed");
            }

            // Reads the raw header text and compares it exactly, so "True" is rejected.
            if (feature.RawHeaders.TryGetValue("restartRequired", out var restartRequired)
                && restartRequired != "true"
                && restartRequired != "false")
            {
                yield return new Error(
                    feature.FileName,
                    "'restartRequired' must be set to either 'true' or 'false' or removed");
            }

            // A missing header is allowed; any given value must parse as a GUID.
            if (feature.OptionPageId != null && !Guid.TryParse(feature.OptionPageId, out Guid _))
            {
                yield return new Error(
                    feature.FileName,
                    "'optionPageId' must be set to a valid GUID or removed. Example: b1798d41-1a8f-423a-8265-90ddd5b67ebf");
            }

            // A blank value is allowed; a relative value such as "docs/page" fails.
            if (!string.IsNullOrWhiteSpace(feature.LearnMoreUrl) && !Uri.TryCreate(feature.LearnMoreUrl, UriKind.Absolute, out Uri _))
            {
                yield return new Error(feature.FileName, "'learnMoreUrl' must be a valid absolute URL");
            }

            // Runs whether or not the URL parsed, so a valid URL containing "---" still gets an
            // error.
            if (feature.LearnMoreUrl?.Contains("---") == true)
            {
                yield return new Error(feature.FileName, "'learnMoreUrl' must not contain three hyphens (---). Just replace them with a single hyphen.");
            }

            if (!string.IsNullOrWhiteSpace(feature.DevComUrl) && !Uri.TryCreate(feature.DevComUrl, UriKind.Absolute, out Uri _))
            {
                yield return new Error(feature.FileName, "'devComUrl' must be a valid absolute URL");
            }

            if (feature.DevComUrl?.Contains("---") == true)
            {
                yield return new Error(feature.FileName, "'devComUrl' must not contain three hyphens (---). Just replace them with a single hyphen.");
            }

            if (!string.IsNullOrWhiteSpace(feature.SurveyUrl) && !Uri.TryCreate(feature.SurveyUrl, UriKind.Absolute, out Uri _))
            {
                yield return new Error(feature.FileName, "'surveyUrl' must be a valid absolute URL");
            }

            // The branches below report at most one thumbnail problem, and the size checks run
            // only for an existing PNG.
            var thumbnail = feature.GetThumbnail();

            if (thumbnail == null)
            {
                yield return new Error(feature.FileName, "Thumbnail image isn't set");
            }
            else if (!thumbnail.Exists)
            {
                yield return new Error(feature.FileName) { Text = $"Thumbnail image could not be found on disk ({feature.ThumbnailImage})" };
            }
            else if (!thumbnail.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                yield return new Error(feature.FileName) { Text = $"Only PNG files allowed for thumbnails ({thumbnail.Name})" };
            }
            else
            {
                // Check that size meets standards
                using Image img = Image.FromFile(thumbnail.FullName);

                // NOTE: AND, not OR. Doesn't have to be large in both dimensions
                if (img.Width < 500 && img.Height < 281)
                {
                    yield return new Error(feature.FileName, $"Thumbnail images must have a width of at least 500px and height of 281px. Ping AllaLia for help if needed", TaskErrorCategory.Warning);
                }
                else
                {
                    // 500x281 gives about 1.779 and 1920x1080 about 1.778, both inside the range;
                    // 400x300 gives 1.33 and gets a message.
                    double ratio = (double)img.Width / img.Height;

                    // Some thumbnails are 1.78 wide and some 1.79. Between 1.75 and 1.8 is good enough
                    if (ratio < 1.75 || ratio > 1.80)
                    {
                        yield return new Error(feature.FileName, $"Thumbnail images must be in the aspect ratio of 16x9 (example: 500x281). Ping AllaLia for help if needed.", TaskErrorCategory.Message);
                    }
                }
            }
        }
    }
}
