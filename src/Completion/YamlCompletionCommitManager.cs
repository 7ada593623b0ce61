/*
 * Registers, for markdown views, a commit manager that lets space, quotes, comma, period,
 * semicolon and colon commit the selected item. It agrees to commit in every case and returns
 * Unhandled, so the editor inserts the item itself.
 */
using System.Collections.Immutable;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;

namespace VsGoToMarket.Completion
{
    [Export(typeof(IAsyncCompletionCommitManagerProvider))]
    [Name("YamlCompletionCommitManagerProvider")]
    [ContentType("markdown")]
    [ContentType("vs-markdown")]
    internal class YamlCompletionCommitManagerProvider : IAsyncCompletionCommitManagerProvider
    {
        public IAsyncCompletionCommitManager GetOrCreate(ITextView textView)
        {
            // One manager per view, kept in the view's property bag.
            return textView.Properties.GetOrCreateSingletonProperty(() => new YamlCompletionCommitManager());
        }
    }

    internal class YamlCompletionCommitManager : IAsyncCompletionCommitManager
    {
        private ImmutableArray<char> _commitChars = " '\",.;:".ToImmutableArray();

        public IEnumerable<char> PotentialCommitCharacters => _commitChars;

        /// <summary>
        /// Any listed commit character commits the current selection, whatever the location.
        /// </summary>
        public bool ShouldCommitCompletion(IAsyncCompletionSession session, SnapshotPoint location, char typedChar, CancellationToken token) => true;

        public CommitResult TryCommit(IAsyncCompletionSession session, ITextBuffer buffer, CompletionItem item, char typedChar, CancellationToken token)
        {
            return CommitResult.Unhandled;
        }
    }
}
