/*
 * Validates markdown files open in primary editor views when the view opens and after each save to
 * disk. Only files that Helpers.IsFileInGtmDirectory accepts and whose path contains a content
 * folder are validated. TextViewCreated subscribes the save and close handlers. Validate defers
 * its work to UI idle time, builds a Feature from the path, sends the errors to ErrorList and
 * raises the error window when any exist. Closing the view clears that file's entries and removes
 * the save subscription.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("markdown")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    internal class MarkdownFileSavedHandler : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Injected by MEF before views are created; used to map a view's buffer back to its file
        /// on disk.
        /// </summary>
        [Import]
        public ITextDocumentFactoryService DocumentService { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TextViewCreated));

            if (DocumentService.TryGetTextDocument(textView.TextBuffer, out ITextDocument document))
            {
                if (Helpers.IsFileInGtmDirectory(document.FilePath))
                {
                    document.FileActionOccurred += OnSave;
                    // Without the close handler the document would keep calling OnSave after the
                    // view is gone.
                    textView.Closed += TextViewClosed;
                    Validate(document.FilePath);
                }
            }
        }

        private void OnSave(object sender, TextDocumentFileActionEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnSave));

            // Loads and renames are ignored; only a write to disk triggers revalidation.
            if (e.FileActionType == FileActionTypes.ContentSavedToDisk)
            {
                Validate(e.FilePath);
            }
        }

        private void Validate(string filePath)
        {
            // Checked again because a save event's path need not match the one checked when the
            // view opened.
            if (!Helpers.IsFileInGtmDirectory(filePath))
            {
                return;
            }

            if (!filePath.Contains(@"\content\"))
            {
                return;
            }

            // Need to delay a bit, otherwise ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync() will hang
            // until Visual Studio has won focus (a file has been clicked on etc.)
            ThreadHelper.JoinableTaskFactory.StartOnIdle(async () => {
                    // NOTE: Needed to get StartOnIdle to work
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    var feature = new Feature(filePath);
                    var errors = feature.GetErrors().ToArray();

                    // Called even when the array is empty.
                    ErrorList.AddErrors(filePath, errors);

                    if (errors.Any())
                    {
                        var errorWindow = await VS.GetRequiredServiceAsync<SVsErrorList, IVsErrorList>();
                        errorWindow.BringToFront();
                    }
                }, 
                VsTaskRunContext.UIThreadIdlePriority);
                
        }

        private void TextViewClosed(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TextViewClosed));

            // The cast holds because Closed was only subscribed on IWpfTextView instances.
            var textView = (IWpfTextView)sender;
            if (DocumentService.TryGetTextDocument(textView.TextBuffer, out ITextDocument document))
            {
                ErrorList.ClearProvider(document.FilePath);
                document.FileActionOccurred -= OnSave;
            }
        }
    }
}
