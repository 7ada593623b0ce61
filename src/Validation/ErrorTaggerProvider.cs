/*
 * Creates error taggers for markdown buffers whose file passes Helpers.IsFileInGtmDirectory and
 * whose path contains \content\; other buffers get no tagger.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket.Validation
{
    [Export(typeof(ITaggerProvider))]
    [ContentType("markdown")]
    [ContentType("vs-markdown")]
    [TagType(typeof(IErrorTag))]
    internal class ErrorTaggerProvider : ITaggerProvider
    {
        [Import]
        public ITextDocumentFactoryService DocumentService { get; set; }

        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            if (DocumentService.TryGetTextDocument(buffer, out ITextDocument doc))
            {
                if (!Helpers.IsFileInGtmDirectory(doc.FilePath) || !doc.FilePath.Contains(@"\content\"))
                {
                    return null;
                }

                // The tagger is stored as a singleton in the buffer's properties, so every request
                // for that buffer shares one ErrorTagger and its event subscriptions.
                return buffer.Properties.GetOrCreateSingletonProperty(() => new ErrorTagger(buffer, doc)) as ITagger<T>;
            }

            // A buffer with no ITextDocument gets no tagger.
            return null;
        }
    }
}
