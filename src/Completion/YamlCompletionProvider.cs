/*
 * Suggests markdown file names for YAML list items that sit under a "files:" or "releasenotes:"
 * key, in files that Helpers.IsFileInGtmDirectory accepts. InitializeCompletion checks the
 * directory, the list context and the trigger character, then spans the text after the dash to the
 * line end. GetCompletionContextAsync repeats the context check, moves to the main thread and
 * builds items from the file system next to the YAML file. Those items are the .md files in its
 * "content" folder plus sibling folders named like "17.9", or, once the item text starts with
 * "folder/", the .md files in that sibling's "content" folder. Items get a leading space when the
 * dash has none after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket.Completion
{
    [Export(typeof(IAsyncCompletionSourceProvider))]
    [Name("YamlCompletionProvider")]
    [ContentType("yaml")]
    internal class YamlCompletionProvider : IAsyncCompletionSourceProvider
    {
        public IAsyncCompletionSource GetOrCreate(ITextView textView)
        {
            // One source per view, stored in the view's property bag.
            return textView.Properties.GetOrCreateSingletonProperty(() => new YamlCompletionSource(textView));
        }
    }

    internal class YamlCompletionSource : IAsyncCompletionSource
    {
        private static readonly ImageElement _fileIcon = new ImageElement(KnownMonikers.MarkdownFile.ToImageId(), "Markdown File");
        private static readonly ImageElement _folderIcon = new ImageElement(KnownMonikers.FolderClosed.ToImageId(), "Folder");

        private ITextView _view;

        public YamlCompletionSource(ITextView view)
        {
            _view = view;
        }

        public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session, CompletionTrigger trigger, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken token)
        {
            // Repeats the list-context test from InitializeCompletion before touching the file
            // system.
            if (!IsInFileListContext(triggerLocation))
            {
                return null;
            }

            // The file-name lookup and directory scans below run on the main thread; the switch
            // honours cancellation.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(token);

            string filePath = _view.TextBuffer.GetFileName();
            // The whole item text on the line is used, not just the part before the caret.
            string currentText = GetCurrentListItemText(triggerLocation);
            bool needsLeadingSpace = NeedsSpaceAfterDash(triggerLocation);
            return new CompletionContext(GetMarkdownFileCompletions(filePath, currentText, needsLeadingSpace));
        }

        /// <summary>
        /// Checks the first '-' on the caret's line: true when it ends the line or is followed by a
        /// non-space, as in "-foo"; false for "- foo" or a line without a dash.
        /// </summary>
        private bool NeedsSpaceAfterDash(SnapshotPoint triggerLocation)
        {
            string lineText = triggerLocation.GetContainingLine().GetText();
            int dashIndex = lineText.IndexOf('-');

            if (dashIndex < 0)
            {
                return false;
            }

            int charAfterDash = dashIndex + 1;
            return charAfterDash >= lineText.Length || !char.IsWhiteSpace(lineText[charAfterDash]);
        }

        private string GetCurrentListItemText(SnapshotPoint triggerLocation)
        {
            // For "  - 17.9/a.md" this yields "17.9/a.md"; lines not starting with a dash give an
            // empty string.
            string lineText = triggerLocation.GetContainingLine().GetText().TrimStart();

            if (lineText.StartsWith("-"))
            {
                return lineText.Substring(1).TrimStart();
            }

            return string.Empty;
        }

        /// <summary>
        /// Requires the caret line to start with '-' after indentation, then walks upward past
        /// blank lines, other list items and lines starting with '#'. The first other line decides:
        /// it must start with "files:" or "releasenotes:", ignoring case. Reaching the top without
        /// such a line gives false.
        /// </summary>
        private bool IsInFileListContext(SnapshotPoint triggerLocation)
        {
            ITextSnapshotLine currentLine = triggerLocation.GetContainingLine();
            string lineText = currentLine.GetText().TrimStart();

            if (!lineText.StartsWith("-"))
            {
                return false;
            }

            int lineNumber = currentLine.LineNumber;
            while (lineNumber > 0)
            {
                lineNumber--;
                ITextSnapshotLine previousLine = triggerLocation.Snapshot.GetLineFromLineNumber(lineNumber);
                string previousText = previousLine.GetText();

                if (!string.IsNullOrWhiteSpace(previousText) && !previousText.TrimStart().StartsWith("-") && !previousText.TrimStart().StartsWith("#"))
                {
                    string trimmedText = previousText.Trim();
                    return trimmedText.StartsWith("files:", StringComparison.OrdinalIgnoreCase) ||
                           trimmedText.StartsWith("releasenotes:", StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }

        /// <summary>
        /// Suggestions come from the YAML file's folder and its parent; for parent/17.10/list.yml
        /// the own files come from parent/17.10/content, and siblings are other parent folders
        /// named like "17.9".
        /// </summary>
        private ImmutableArray<CompletionItem> GetMarkdownFileCompletions(string ymlFilePath, string currentText, bool needsLeadingSpace)
        {
            var completions = new List<CompletionItem>();
            string ymlDirectory = Path.GetDirectoryName(ymlFilePath);

            string contentDirectory = Path.Combine(ymlDirectory, "content");
            string parentDirectory = Directory.GetParent(ymlDirectory)?.FullName;
            string insertPrefix = needsLeadingSpace ? " " : "";

            int slashIndex = currentText.IndexOf('/');
            if (slashIndex > 0 && parentDirectory != null)
            {
                string folderPrefix = currentText.Substring(0, slashIndex);
                string siblingContentDirectory = Path.Combine(parentDirectory, folderPrefix, "content");

                if (Directory.Exists(siblingContentDirectory))
                {
                    foreach (string file in Directory.GetFiles(siblingContentDirectory, "*.md").Select(f => folderPrefix + "/" + Path.GetFileName(f)).OrderBy(f => f))
                    {
                        completions.Add(CreateCompletionItem(file, _fileIcon, insertPrefix));
                    }
                }

                return completions.ToImmutableArray();
            }

            // Own content files are offered by bare file name, sorted.
            if (Directory.Exists(contentDirectory))
            {
                foreach (string file in Directory.GetFiles(contentDirectory, "*.md").Select(f => Path.GetFileName(f)).OrderBy(f => f))
                {
                    completions.Add(CreateCompletionItem(file, _fileIcon, insertPrefix));
                }
            }

            if (parentDirectory != null)
            {
                // A sibling qualifies only when its name is digits-dot-digits ("17.9", not
                // "17.9.1"), it is not the YAML file's own folder (compared by full path, ignoring
                // case), and it contains a "content" folder. Each is offered as "17.9/" so its
                // files can be listed by the slash branch above.
                foreach (string dir in Directory.GetDirectories(parentDirectory)
                                                .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d+\.\d+$"))
                                                .Where(d => !Path.GetFullPath(d).Equals(Path.GetFullPath(ymlDirectory), StringComparison.OrdinalIgnoreCase))
                                                .Where(d => Directory.Exists(Path.Combine(d, "content")))
                                                .Select(d => Path.GetFileName(d))
                                                .OrderBy(d => d))
                {
                    completions.Add(CreateCompletionItem(dir + "/", _folderIcon, insertPrefix));
                }
            }

            return completions.ToImmutableArray();
        }

        /// <summary>
        /// When a space must be added, the item is rebuilt so only the inserted text gains the
        /// prefix, while sorting and filtering still use the bare name; "-" plus "a.md" becomes "-
        /// a.md".
        /// </summary>
        private CompletionItem CreateCompletionItem(string displayText, ImageElement icon, string insertPrefix)
        {
            var item = new CompletionItem(displayText, this, icon);

            if (!string.IsNullOrEmpty(insertPrefix))
            {
                item = new CompletionItem(
                    displayText,
                    this,
                    icon,
                    ImmutableArray<CompletionFilter>.Empty,
                    string.Empty,
                    insertText: insertPrefix + displayText,
                    sortText: displayText,
                    filterText: displayText,
                    attributeIcons: ImmutableArray<ImageElement>.Empty);
            }

            return item;
        }

        public Task<object> GetDescriptionAsync(IAsyncCompletionSession sessions, CompletionItem item, CancellationToken token)
        {
            // File and folder items carry no description.
            return Task.FromResult<object>(null);
        }

        public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
        {
            if (!Helpers.IsFileInGtmDirectory(_view.TextBuffer.GetFileName()))
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            if (!IsInFileListContext(triggerLocation))
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            // Punctuation is allowed here, so typing '/' or '.' in a path can start a session;
            // digits, Enter and deletions cannot.
            if (char.IsNumber(trigger.Character) || trigger.Character == '\n' || trigger.Reason == CompletionTriggerReason.Deletion)
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            SnapshotSpan tokenSpan = FindTokenSpanAtPosition(triggerLocation);
            return new CompletionStartData(CompletionParticipation.ProvidesItems, tokenSpan);
        }

        /// <summary>
        /// Spans from the first non-space after the first '-' to the line end, excluding the line
        /// break, so the whole item is replaced; for "  - a.md" the span covers "a.md". A caret
        /// left of that start, such as directly after the dash in "-  x", pulls the span start back
        /// to the caret.
        /// </summary>
        private SnapshotSpan FindTokenSpanAtPosition(SnapshotPoint triggerLocation)
        {
            ITextSnapshotLine line = triggerLocation.GetContainingLine();
            string lineText = line.GetText();
            int dashIndex = lineText.IndexOf('-');

            if (dashIndex < 0)
            {
                // A line without a dash gives an empty span at the caret.
                return new SnapshotSpan(triggerLocation, 0);
            }

            int contentStart = dashIndex + 1;
            while (contentStart < lineText.Length && char.IsWhiteSpace(lineText[contentStart]))
            {
                contentStart++;
            }

            int spanStart = line.Start.Position + contentStart;
            int spanEnd = line.End.Position;

            if (triggerLocation.Position < spanStart)
            {
                spanStart = triggerLocation.Position;
            }

            return new SnapshotSpan(triggerLocation.Snapshot, spanStart, spanEnd - spanStart);
        }
    }
}
