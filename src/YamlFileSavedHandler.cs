using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Community.VisualStudio.Toolkit;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

using VsGoToMarket.Validation;

using Task = System.Threading.Tasks.Task;

namespace VsGoToMarket
{
    /// <summary>
    /// Validates YAML index files in primary document views when they are opened and saved. At most
    /// one run per file path is reachable for cancellation.
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("yaml")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    internal class YamlFileSavedHandler : IWpfTextViewCreationListener
    {
        // Track all validations (file path and cancellation token source) so that we may cancel them if necessary.
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _validationCancellationTokens =
            new ConcurrentDictionary<string, CancellationTokenSource>();
        // Delay to wait and see if the user is going to keep typing before we validate their work.
        private static readonly TimeSpan _validationDelay = TimeSpan.FromMilliseconds(500);

        [Import]
        public ITextDocumentFactoryService DocumentService { get; set; }

        /// <summary>
        /// Only documents for which IsFileInGtmDirectory holds get handlers.
        /// </summary>
        public void TextViewCreated(IWpfTextView textView)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TextViewCreated));

            if (DocumentService.TryGetTextDocument(textView.TextBuffer, out ITextDocument doc) && Helpers.IsFileInGtmDirectory(doc.FilePath))
            {
                // A document shown in two primary views subscribes twice, and the second run
                // started by a save cancels the first.
                doc.FileActionOccurred += OnSave;
                textView.Closed += TextViewClosed;

                // Fire and forget validations as we don't want to block the textview creation in VS.
                ValidateAsync(doc.FilePath);
            }
        }

        // Have to disable the one warning as this is the design that VS follows.
#pragma warning disable VSTHRD100 // Avoid "async void" methods
        private void OnSave(object sender, TextDocumentFileActionEventArgs e)
#pragma warning restore VSTHRD100 // Avoid "async void" methods
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSave));

            if (e.FileActionType == FileActionTypes.ContentSavedToDisk)
            {
                // This file's cache is cleared before the new run starts.
                CacheManager.ClearCacheForFile(e.FilePath);

                // Fire and forget validations as we don't want to block the save in VS.
                ValidateAsync(e.FilePath);
            }
        }

#pragma warning disable VSTHRD100 // Avoid "async void" methods
        private async Task ValidateAsync(string filePath)
#pragma warning restore VSTHRD100 // Avoid "async void" methods
        {
            if (!Helpers.IsFileInGtmDirectory(filePath))
            {
                return;
            }

            // Cancel any existing validation for the same file path.
            if (_validationCancellationTokens.TryGetValue(filePath, out CancellationTokenSource cts))
            {
                // The earlier run may have ended and disposed its source in the meantime.
                try
                {
                    cts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            cts = new CancellationTokenSource();
            // The indexer replaces any older entry, so the newest run is the one that later calls
            // can cancel.
            _validationCancellationTokens[filePath] = cts;
            try
            {
                // Debounce: another save within 500 ms cancels this run during the delay, which
                // throws OperationCanceledException.
                await Task.Delay(_validationDelay, cts.Token).ConfigureAwait(false);

                Index index = new Index(filePath);
                // The token only stops the work from starting; once IndexValidator is running,
                // that work finishes.
                ErrorTask[] errors = await Task.Run(() => IndexValidator.ValidatedIndex(index).ToArray(), cts.Token).ConfigureAwait(false);

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cts.Token);

                // Checked again on the UI thread, so a cancelled run never writes to the Error
                // List.
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }

                ErrorList.AddErrors(filePath, errors);

                // The Error List is brought forward only when there are errors.
                if (errors.Any())
                {
                    IVsErrorList errorList = await VS.GetRequiredServiceAsync<SVsErrorList, IVsErrorList>();
                    errorList.BringToFront();
                }
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (OperationCanceledException)
            {
                // Cancellation is expected when a newer run supersedes this one or the view
                // closes, so nothing is logged.
                return;
            }
            catch (Exception ex)
            {
                // Other failures are logged without awaiting, so nothing escapes from this
                // un-awaited task.
                ex.LogAsync().FireAndForget();
                return;
            }
#pragma warning restore CA1031 // Do not catch general exception types
            finally
            {
                // Always ensure this run's cancellation token is removed from the dict, leaving a newer run's in place.
                ((ICollection<KeyValuePair<string, CancellationTokenSource>>)_validationCancellationTokens).Remove(new KeyValuePair<string, CancellationTokenSource>(filePath, cts));
                // This dispose is why Cancel elsewhere catches ObjectDisposedException.
                cts.Dispose();
            }
        }

        private void Validate(string filePath)
        {
            ValidateAsync(filePath);
        }

        private void TextViewClosed(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TextViewClosed));

            IWpfTextView textView = (IWpfTextView)sender;

            if (DocumentService.TryGetTextDocument(textView.TextBuffer, out ITextDocument doc))
            {
                if (_validationCancellationTokens.TryGetValue(doc.FilePath, out CancellationTokenSource cts))
                {
                    try
                    {
                        cts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    // The entry is removed whichever run owns it, so that run's own removal in
                    // finally then finds nothing.
                    _validationCancellationTokens.TryRemove(doc.FilePath, out _);
                }

                // This file's Error List entries are cleared even when no validation was pending.
                ErrorList.ClearProvider(doc.FilePath);
                doc.FileActionOccurred -= OnSave;
            }
        }
    }
}
