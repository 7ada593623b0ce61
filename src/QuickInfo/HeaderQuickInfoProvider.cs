/*
 * Gives each markdown buffer one HeaderQuickInfoSource stored in the buffer's property bag, so
 * every view of the buffer shares it. Sharing works because that source's Dispose does nothing.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace VsGoToMarket.QuickInfo;

/// <summary>
/// Create HeaderQuickInfoSource for all buffers
/// </summary>
[Export(typeof(IAsyncQuickInfoSourceProvider))]
[Name("HeaderQuickInfoProvider")]
[ContentType("markdown")]
[ContentType("vs-markdown")]
[Order]
internal class HeaderQuickInfoProvider : IAsyncQuickInfoSourceProvider
{
    public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
        return textBuffer.Properties.GetOrCreateSingletonProperty(() => new HeaderQuickInfoSource(textBuffer));
    }
}
