/*
 * Marks problems in GTM YAML files inside the editor. The tagger scans the buffer line by line,
 * tracks whether it is inside a files: or releasenotes: list, and flags entries that repeat within
 * a section or whose file cannot be found on disk. A scan runs when the tagger is created and
 * after each save to disk, at UI-idle priority on the main thread; its result replaces the stored
 * error list and TagsChanged is raised over the whole snapshot. Edits drop errors at or after the
 * earliest change until the next scan. The provider hands out a single tagger per buffer, and only
 * for files in a GTM directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket.Validation
{
    class YamlErrorTagger : ITagger<IErrorTag>, IDisposable
    {
        /// <summary>
        /// Matches entries that begin with a dotted version folder, such as "25.9/48914.md";
        /// "48914.md" does not match.
        /// </summary>
        static readonly Regex _versionFolderRegex = new Regex(@"^\d+\.\d+/", RegexOptions.Compiled);

        private readonly ITextBuffer _buffer;
        private readonly ITextDocument _doc;
        private readonly string _filePath;
        /// <summary>
        /// Positions are character offsets into the snapshot that was scanned; the list is replaced
        /// whole after each scan instead of being edited in place.
        /// </summary>
        private List<YamlFileError> _errors = new();
        private bool _isDisposed;

        public YamlErrorTagger(ITextBuffer buffer, ITextDocument doc)
        {
            _buffer = buffer;
            _doc = doc;
            _filePath = buffer.GetFileName();

            _doc.FileActionOccurred += OnSave;
            _buffer.Changed += OnChange;

            ValidateAsync().FireAndForget(true);
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        void OnSave(object sender, TextDocumentFileActionEventArgs e)
        {
            if (e.FileActionType == FileActionTypes.ContentSavedToDisk)
            {
                ValidateAsync().FireAndForget(true);
            }
        }

        void OnChange(object sender, TextContentChangedEventArgs e)
        {
            // Errors before the earliest edit keep valid offsets, but those at or after it may
            // have moved, so they are dropped. For example, an edit at offset 120 removes an error
            // at 200 and keeps one at 50.
            if (!_errors.Any() || !e.Changes.Any()) return;

            int startPos = e.Changes.Min(c => c.OldPosition);

            // Iterates over a copy because entries are removed from _errors inside the loop.
            foreach (YamlFileError err in _errors.ToList())
            {
                if (err.Position >= startPos)
                    _errors.Remove(err);
            }
        }

        public IEnumerable<ITagSpan<IErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // Returns no tags at all if the first requested span is empty.
            if (_errors.Count == 0 || spans.Count == 0 || spans[0].IsEmpty) yield break;

            ITextSnapshot snapshot = _buffer.CurrentSnapshot;

            foreach (YamlFileError error in _errors)
            {
                // Skips errors that now lie past the end of text that has shrunk since the scan.
                if (error.Position >= snapshot.Length) continue;

                // Only errors whose start falls inside one of the requested spans are tagged.
                SnapshotSpan span = spans.FirstOrDefault(s => s.Contains(error.Position));
                if (span == default) continue;

                var start = new SnapshotPoint(snapshot, error.Position);
                // Clamps the end so that a name running past the end of the shorter text still
                // forms a valid span.
                int endPos = Math.Min(error.Position + error.Length, snapshot.Length);
                var end = new SnapshotPoint(snapshot, endPos);

                var snapSpan = new SnapshotSpan(start, end);
                var tag = new ErrorTag("syntax error", error.Message);
                yield return new TagSpan<IErrorTag>(snapSpan, tag);
            }
        }

        /// <summary>
        /// The scan is queued for when the UI thread is idle, then runs on the main thread, where
        /// buffer and file access happen together with the swap of _errors.
        /// </summary>
        async System.Threading.Tasks.Task ValidateAsync() => await ThreadHelper.JoinableTaskFactory.StartOnIdle(async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var errors = new List<YamlFileError>();

            ITextSnapshot snapshot = _buffer.CurrentSnapshot;
            string text = snapshot.GetText();
            string dir = Path.GetDirectoryName(_filePath);
            string contentDir = Path.Combine(dir, "content");
            string parentDir = Directory.GetParent(dir)?.FullName;
            string currentSection = null;

            // Splits on all three line-ending forms so that lines match the text whatever endings
            // the file uses.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            int currentPos = 0;
            // Names are compared without regard to case, so "A.md" and "a.md" count as duplicates;
            // the stored offset only marks that a name was seen.
            Dictionary<string, int> sectionFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (string line in lines)
            {
                string trimmed = line.Trim();

                // Track which section we're in
                if (trimmed.StartsWith("files:", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "files";
                    sectionFiles.Clear();
                }
                else if (trimmed.StartsWith("releasenotes:", StringComparison.OrdinalIgnoreCase))
                {
                    currentSection = "releasenotes";
                    sectionFiles.Clear();
                }
                else if (!string.IsNullOrWhiteSpace(trimmed) && !trimmed.StartsWith("-") && !trimmed.StartsWith("#"))
                {
                    currentSection = null; // Reset when leaving a list section
                    sectionFiles.Clear();
                }

                // Only validate file entries in releasenotes or files sections
                if (currentSection != null && trimmed.StartsWith("-"))
                {
                    // Strips the leading dash, so "-   a.md" gives "a.md".
                    string fileName = trimmed.Substring(1).Trim();

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        // Finds the name within the untrimmed line so the error points at the name
                        // itself, not at the dash or indentation.
                        int fileNameStart = line.IndexOf(fileName, StringComparison.Ordinal);
                        int errorPos = fileNameStart >= 0 ? currentPos + fileNameStart : currentPos;

                        // Check for duplicates within this section
                        if (sectionFiles.TryGetValue(fileName, out int firstOccurrence))
                        {
                            if (fileNameStart >= 0)
                            {
                                errors.Add(new YamlFileError(
                                    errorPos,
                                    fileName.Length,
                                    $"Duplicate file reference: '{fileName}' (first occurrence in this section above)"));
                            }
                        }
                        else
                        {
                            // A name is recorded before its file is checked, so a missing file
                            // listed twice gets "File not found" on its first entry and a
                            // duplicate error on the second.
                            sectionFiles[fileName] = currentPos;

                            // Resolve and check if file exists
                            string resolvedPath = ResolveFilePath(fileName, contentDir, parentDir);
                            if (resolvedPath == null || !File.Exists(resolvedPath))
                            {
                                if (fileNameStart >= 0)
                                {
                                    errors.Add(new YamlFileError(
                                        errorPos,
                                        fileName.Length,
                                        $"File not found: '{fileName}'"));
                                }
                            }
                        }
                    }
                }

                // Offsets are rebuilt from the original text because Split drops the line breaks.
                // For "a\r\nb", line "a" ends at 1, text[1..2] is "\r\n", so the break counts 2
                // and "b" starts at 3.
                int breakPos = currentPos + line.Length;
                int breakLength = breakPos + 1 < text.Length && text[breakPos] == '\r' && text[breakPos + 1] == '\n' ? 2 : 1;
                currentPos += line.Length + breakLength;
            }

            // The new list replaces the old one only after the scan has finished.
            _errors = errors;

            // No event is raised for an empty buffer, since a span over it would have no text to
            // mark.
            if (snapshot.Length > 0)
            {
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
        }, VsTaskRunContext.UIThreadIdlePriority);

        string ResolveFilePath(string fileName, string contentDirectory, string parentDirectory)
        {
            // Cross-version references are resolved only when the YAML's folder has a parent.
            if (_versionFolderRegex.IsMatch(fileName) && parentDirectory != null)
            {
                // Cross-version reference: "25.9/48914.md" → ../25.9/content/48914.md
                int separatorIndex = fileName.IndexOf('/');
                string versionFolder = fileName.Substring(0, separatorIndex);
                string referencedFileName = fileName.Substring(separatorIndex + 1);
                return Path.Combine(parentDirectory, versionFolder, "content", referencedFileName);
            }

            // Same-version reference
            return Path.Combine(contentDirectory, fileName);
        }

        /// <summary>
        /// Unsubscribes only once, on the first call; later calls change nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _buffer.Changed -= OnChange;
                _doc.FileActionOccurred -= OnSave;
            }

            _isDisposed = true;
        }

        class YamlFileError
        {
            public YamlFileError(int position, int length, string message)
            {
                Position = position;
                Length = length;
                Message = message;
            }

            public int Position { get; }
            public int Length { get; }
            public string Message { get; }
        }
    }

    /// <summary>
    /// Registers the tagger through MEF for buffers with the "yaml" content type.
    /// </summary>
    [Export(typeof(ITaggerProvider))]
    [ContentType("yaml")]
    [TagType(typeof(IErrorTag))]
    class YamlErrorTaggerProvider : ITaggerProvider
    {
        [Import]
        public ITextDocumentFactoryService DocumentService { get; set; }

        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            if (DocumentService.TryGetTextDocument(buffer, out ITextDocument doc))
            {
                // Files outside a GTM directory get no tagger.
                if (!Helpers.IsFileInGtmDirectory(doc.FilePath))
                {
                    return null;
                }

                // Keeping the tagger as a singleton in the buffer's property bag means repeated
                // requests share one tagger and one set of event subscriptions; the "as" cast
                // gives null when T cannot take IErrorTag tags.
                return buffer.Properties.GetOrCreateSingletonProperty<YamlErrorTagger>(() => new YamlErrorTagger(buffer, doc)) as ITagger<T>;
            }

            return null;
        }
    }
}
