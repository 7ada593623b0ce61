/*
 * Supplies error squiggles for one text buffer from validation results. The constructor subscribes
 * to saves, buffer edits and the shared FeatureValidator.Validated event, then queues a
 * validation; each save queues another. OnValidated keeps only the results whose Document matches
 * the cached path, sorts them by position and raises TagsChanged over the affected span. OnChange
 * drops results at or after an edit, and GetTags turns the remaining results into error tags.
 * Dispose unhooks all three handlers and clears this file's entries from the error list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace VsGoToMarket.Validation
{
    internal class ErrorTagger : ITagger<IErrorTag>, System.IDisposable
    {
        private readonly ITextBuffer _buffer;
        private readonly ITextDocument _doc;
        public event System.EventHandler<SnapshotSpanEventArgs> TagsChanged;

        private bool _isDisposed;
        private readonly string _filePath;
        /// <summary>
        /// This list is replaced as a whole on each Validated event, never merged with earlier
        /// results.
        /// </summary>
        private List<Error> _errors = new List<Error>();

        public ErrorTagger(ITextBuffer buffer, ITextDocument doc)
        {
            _buffer = buffer;
            // Cache the file path at construction time, just in case making an asynchronous call to ValidateAsync requires it later, but the document is closed.
            _filePath = buffer.GetFileName();
            _doc = doc;
            _doc.FileActionOccurred += OnSave;
            _buffer.Changed += OnChange;
            FeatureValidator.Validated += OnValidated;

            ValidateAsync(_filePath).FireAndForget();
        }

        private void OnSave(object sender, TextDocumentFileActionEventArgs e)
        {
            if (e.FileActionType == FileActionTypes.ContentSavedToDisk)
            {
                ValidateAsync(e.FilePath).FireAndForget();
            }
        }

        private void OnValidated(object sender, IEnumerable<Error> errors)
        {
            // The match ignores case, so a result for C:\Docs\A.md applies to a buffer cached as
            // c:\docs\a.md.
            IEnumerable<Error> fileErrors = errors.Where(e => e.Document.Equals(_filePath, System.StringComparison.OrdinalIgnoreCase));
            // The old errors' squiggles change too, so the changed span covers them as well.
            IEnumerable<Error> changed = fileErrors.Concat(_errors);
            _errors = fileErrors.OrderBy(e => e.Position).ToList();

            if (changed.Any())
            {
                // Example: an old error at 40 and new ones at 10 and 90 give a span from 10 to the
                // end of the line holding 90; negative positions are clamped to 0.
                int start = System.Math.Max(changed.Min(e => e.Position), 0);
                // Up to the end of the last error's line, so that error's own extent is included.
                int end = _buffer.CurrentSnapshot.GetLineFromPosition(System.Math.Max(changed.Max(e => e.Position), 0)).End;
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, start, end - start)));
            }
            else
            {
                // With no errors before or after, the whole snapshot is reported as changed.
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, 0, _buffer.CurrentSnapshot.Length)));
            }
        }

        private void OnChange(object sender, TextContentChangedEventArgs e)
        {
            if (!_errors.Any() || !e.Changes.Any())
            {
                return;
            }

            // Clear out any existing errors that are after the current text position since those will all be stale.
            int pos = e.Changes.Min(c => c.OldPosition);
            // Enumerable.Reverse buffers a copy first, so removing from _errors inside the loop is
            // allowed; an edit at old position 50 drops errors at 50 and 120 and keeps the one at
            // 30.
            foreach (Error error in _errors.AsEnumerable().Reverse())
            {
                if (error.Position >= pos)
                {
                    _errors.Remove(error);
                }
            }
        }

        public IEnumerable<ITagSpan<IErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (!_errors.Any() || spans.Count == 0)
            {
                yield break;
            }

            // Get the spans corresponding to the current errors.
            if (spans.All(s => s.IsEmpty))
            {
                yield break;
            }

            // An error is returned only when its start position lies inside a requested span.
            IEnumerable<Error> errors = _errors.Where(e => spans.Any(s => s.Contains(e.Position)));

            foreach (Error error in errors)
            {
                // The tag runs from the error's position to the next whitespace or ')' on that
                // line.
                int length = GetLength(error.Position);
                var point = new SnapshotPoint(_buffer.CurrentSnapshot, error.Position);
                var end = new SnapshotPoint(_buffer.CurrentSnapshot, point + length);
                var tagSpan = new SnapshotSpan(point, end);
                var tag = new ErrorTag(error.EditorErrorType, error.Text);

                yield return new TagSpan<ErrorTag>(tagSpan, tag);
            }
        }

        private async Task ValidateAsync(string filePath)
        {
            // Wait until Visual Studio is more idle to avoid taking precious time away from essential tasks.
            await VsTaskLibraryHelper.StartOnIdle(ThreadHelper.JoinableTaskFactory,
            async delegate ()
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // This runs on the main thread, and the results go to the error list keyed by the
                // file path.
                Error[] errors = FeatureValidator.Validate(new Feature(filePath)).ToArray();
                ErrorList.AddErrors(filePath, errors);
            }, VsTaskRunContext.UIThreadIdlePriority);
        }

        /// <summary>
        /// Example: on the line "  foo bar" with position at 'f', offset is 2, text becomes "foo
        /// bar" and the length is 3. A position on whitespace gives 0.
        /// </summary>
        private int GetLength(int position)
        {
            ITextSnapshotLine line = _buffer.CurrentSnapshot.GetLineFromPosition(position);
            string text = line.GetText();
            int offset = position - line.Start.Position;

            if (offset > 0)
            {
                text = text.Substring(offset);
            }

            return text.TakeWhile(c => !char.IsWhiteSpace(c) && c != ')').Count();
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _buffer.Changed -= OnChange;
                _doc.FileActionOccurred -= OnSave;
                FeatureValidator.Validated -= OnValidated;
                // Run blocks the caller until the error-list entries are cleared on the main
                // thread.
                ThreadHelper.JoinableTaskFactory.Run(async delegate
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    ErrorList.ClearProvider(_filePath);
                });
            }

            // Set after the first call, so a second Dispose skips unsubscribing and clearing.
            _isDisposed = true;
        }
    }
}
