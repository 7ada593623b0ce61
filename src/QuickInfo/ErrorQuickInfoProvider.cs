using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket.QuickInfo;

/// <summary>
/// Create ErrorQuickInfoSource for all buffers
/// </summary>
[Export(typeof(IAsyncQuickInfoSourceProvider))]
[Name("ErrorQuickInfoProvider")]
[ContentType("markdown")]
[ContentType("vs-markdown")]
[Order]
internal class ErrorQuickInfoProvider : IAsyncQuickInfoSourceProvider
{
    [Import]
    internal IBufferTagAggregatorFactoryService TagAggregatorService;

    public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
        // The aggregator is created lazily, only on the first hover, and the Lazy is tied to this
        // buffer.
        Lazy<ITagAggregator<IErrorTag>> tagger = new(() => TagAggregatorService.CreateTagAggregator<IErrorTag>(textBuffer));
        // A new source on each call: the editor disposes a source when its view closes, so one
        // shared by every view of the buffer would stop the tooltips in the views still open.
        return new ErrorQuickInfoSource(textBuffer, tagger);
    }
}
