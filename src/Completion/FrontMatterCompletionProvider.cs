/*
 * Exports a completion source provider for markdown buffers. It gives each text view one
 * FrontMatterCompletionSource, built with the imported structure navigator selector service.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket.Completion;

[Export(typeof(IAsyncCompletionSourceProvider))]
[Name("FrontMatterCompletionProvider")]
[ContentType("markdown")]
[ContentType("vs-markdown")]
internal class FrontMatterCompletionProvider : IAsyncCompletionSourceProvider
{
    [Import]
    private ITextStructureNavigatorSelectorService _structureNavigatorSelector = null;

    public IAsyncCompletionSource GetOrCreate(ITextView textView)
    {
        // The source is kept in the view's property bag, so repeated calls for one view return the
        // instance created on the first call.
        return textView.Properties.GetOrCreateSingletonProperty(() => new FrontMatterCompletionSource(textView, _structureNavigatorSelector));
    }
}
