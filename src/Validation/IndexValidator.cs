/*
 * Validates a release index. ValidateAll runs on the UI thread: it gathers per-feature errors from
 * FeatureValidator, then appends the index-level errors from ValidatedIndex. ValidatedIndex yields
 * errors lazily for duplicate IDs and file names, default-open files missing from What's New,
 * devcom.md placement, entries dropped since the previous index, missing thumbnails, unreferenced
 * markdown in the content folder and MP4 links without a matching GIF. The content folder's file
 * list is cached per directory for two minutes in two concurrent dictionaries, which ClearCache
 * empties together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.VisualStudio.Shell;

namespace VsGoToMarket.Validation
{
    static class IndexValidator
    {
        /// <summary>
        /// The file list and its read time are kept in separate dictionaries under the same
        /// directory key; a cached entry counts only when both are present.
        /// </summary>
        static readonly ConcurrentDictionary<string, string[]> _markdownFileCache = new();
        static readonly ConcurrentDictionary<string, DateTime> _markdownFileCacheTime = new();
        static readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(2);

        public static IEnumerable<ErrorTask> ValidateAll(this Index index)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Union and Distinct mean a feature listed in both sections is validated once.
            IEnumerable<Feature> allFeatures = index.WhatsNew.Union(index.ReleaseNotes).Distinct();
            var errors = new List<ErrorTask>();

            foreach (Feature feature in allFeatures)
            {
                IEnumerable<ErrorTask> embeddedErrors = FeatureValidator.Validate(feature);
                errors.AddRange(embeddedErrors); // explicit snapshot
            }


            // Back to the "normal" validation
            errors.AddRange(ValidatedIndex(index));
            return errors;

        }

        /// <summary>
        /// As an iterator, none of these checks run until the result is enumerated; ValidateAll
        /// forces this with AddRange.
        /// </summary>
        public static IEnumerable<ErrorTask> ValidatedIndex(this Index index)
        {
            // Check for duplicate feature IDs
            IEnumerable<Feature> duplicates = index.WhatsNew
                .GroupBy(f => f.FeatureID)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g);

            if (duplicates.Any())
            {
                // Every member of a duplicate group is reported, so two features sharing an ID
                // give two errors.
                foreach (Feature dup in duplicates)
                    yield return new Error(index.FullPath, $"Duplicate feature id '{dup.FeatureID}' in '{Path.GetFileName(dup.FileName)}'", 0);
            }

            // Check for duplicate file names in WhatsNew section
            IEnumerable<Feature> duplicateFiles = index.WhatsNew
                .GroupBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g).Distinct();

            if (duplicateFiles.Any())
            {
                foreach (Feature dup in duplicateFiles)
                    yield return new Error(index.FullPath, $"Duplicate file name '{Path.GetFileName(dup.FileName)}' in What's New section", 0);
            }

            // Check for duplicate file names in ReleaseNotes section
            IEnumerable<Feature> duplicateReleaseFiles = index.ReleaseNotes
                .GroupBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g).Distinct();

            if (duplicateReleaseFiles.Any())
            {
                foreach (Feature dup in duplicateReleaseFiles)
                    yield return new Error(index.FullPath, $"Duplicate file name '{Path.GetFileName(dup.FileName)}' in Release Notes section", 0);
            }

            if (index.DefaultOpenFiles.Any())
            {
                foreach (Feature feature in index.DefaultOpenFiles)
                {
                    if (!index.WhatsNew.Any(f => f.FileName.Equals(feature.FileName, StringComparison.OrdinalIgnoreCase)))
                        yield return new Error(index.FullPath, $"File '{Path.GetFileName(feature.FileName)}' listed under `defaultOpenOpenFeatureFile` is not in the What's New section", 0);
                }
            }

            // The devcom rule applies only when devcom.md is listed somewhere; for example, files
            // a.md, devcom.md, b.md gives one error, while a.md, b.md gives none. An empty list
            // yields nothing.
            Feature last = index.WhatsNew.LastOrDefault();
            if (last != null && Path.GetFileNameWithoutExtension(last.FileName) != "devcom")
            {
                if (index.WhatsNew.Any(f => f.FileName.Contains("devcom.md")))
                    yield return new Error(index.FullPath, $"The last file in What's New must always be 'devcom.md'", 0);
            }

            Index prev = index.PreviousIndex;

            if (prev != null)
            {
                // Entries from the previous index that are absent now are reported, apart from
                // devcom.md and vscontent.md, which may come and go.
                IEnumerable<Feature> missing = prev.WhatsNew.Except(index.WhatsNew);

                foreach (Feature feature in missing)
                {
                    if (!feature.FileName.EndsWith("devcom.md") && !feature.FileName.EndsWith("vscontent.md"))
                        yield return new Error(index.FullPath, $"File '{Path.GetFileName(feature.FileName)}' is missing from What's New (\"files:\") in the YML file", 0);
                }

                // Release notes must keep everything the previous index had in either section, so
                // a feature leaving What's New has to move into Release Notes.
                IEnumerable<Feature> missingReleaseNotes = prev.WhatsNew.Union(prev.ReleaseNotes).Except(index.ReleaseNotes);

                foreach (Feature feature in missingReleaseNotes)
                {
                    if (!feature.FileName.EndsWith("devcom.md") && !feature.FileName.EndsWith("vscontent.md"))
                        yield return new Error(index.FullPath, $"File '{Path.GetFileName(feature.FileName)}' is missing from Release Notes (\"releasenotes:\") the YML file", 0);
                }
            }

            foreach (Feature feature in index.WhatsNew)
            {
                // A null result and a file that does not exist on disk are both treated as a
                // missing thumbnail.
                FileInfo teaserFile = feature.GetThumbnail();
                if (teaserFile == null || !teaserFile.Exists)
                    yield return new Error(feature.FileName, $"A valid thumbnail image for '{Path.GetFileName(feature.FileName)}' must be specified", 0);
            }

            // The content folder is expected beside the YML file.
            string contentDir = Path.Combine(Path.GetDirectoryName(index.FullPath), "content");
            string[] markdownFiles = GetCachedMarkdownFiles(contentDir);
            IEnumerable<Feature> allFiles = index.WhatsNew.Union(index.ReleaseNotes);

            // This check spans both sections and ignores case, so a duplicate within What's New is
            // reported again here, this time against the feature's own file.
            IEnumerable<Feature> duplicateIds = allFiles
                .GroupBy(f => f.FeatureID, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g)
                .Distinct();

            if (duplicateIds.Any())
            {
                foreach (Feature dup in duplicateIds)
                    yield return new Error(dup.FileName, $"Duplicate featureID '{dup.FeatureID}' found in '{Path.GetFileName(dup.FileName)}'", 0);
            }

            IEnumerable<Feature> referencedFiles = allFiles.Distinct();

            foreach (string markdownFile in markdownFiles)
            {
                // Unreferenced markdown is reported at the Message category, not as an error.
                if (!referencedFiles.Any(f => f.FileName.Equals(markdownFile, StringComparison.OrdinalIgnoreCase)))
                    yield return new Error(index.FullPath, $"File '{Path.GetFileName(markdownFile)}' is not referenced in the YML file", TaskErrorCategory.Message);
            }

            foreach (Feature feature in index.ReleaseNotes)
            {
                IEnumerable<LinkInline> images = feature.Markdown.Descendants<LinkInline>().Where(l => l.IsImage);

                foreach (LinkInline link in images)
                {
                    // A null Url is treated as an empty string, which has no extension and is
                    // skipped.
                    if (Path.GetExtension(link.Url ?? "").Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                    {
                        // The GIF must sit beside the MP4 under the same name, resolved relative
                        // to the feature's file.
                        string gifPath = Path.ChangeExtension(feature.MakeAbsolute(link.Url).FullName, ".gif");

                        if (!File.Exists(gifPath))
                            yield return new Error(feature.FileName, $"Animated GIF file missing for MP4 video ({Path.ChangeExtension(link.Url, ".gif")}).", link.UrlSpan.Start);
                    }
                }
            }
        }

        /// <summary>
        /// A cached list is reused while it is younger than _cacheExpiry: a list read 90 seconds
        /// ago is returned, but one read 2 minutes ago is read again from disk.
        /// </summary>
        static string[] GetCachedMarkdownFiles(string contentDir)
        {
            if (_markdownFileCache.TryGetValue(contentDir, out string[] cachedFiles) &&
                _markdownFileCacheTime.TryGetValue(contentDir, out DateTime cacheTime) &&
                DateTime.Now - cacheTime < _cacheExpiry)
            {
                return cachedFiles;
            }

            // Any exception, such as a missing folder, yields an empty array that is not cached,
            // so the next call tries the disk again.
            try
            {
                string[] files = Directory.GetFiles(contentDir, "*.md");
                _markdownFileCache[contentDir] = files;
                _markdownFileCacheTime[contentDir] = DateTime.Now;
                return files;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Both dictionaries are cleared so that no entry is left without its timestamp.
        /// </summary>
        public static void ClearCache()
        {
            _markdownFileCache.Clear();
            _markdownFileCacheTime.Clear();
        }
    }
}
