/*
 * Supplies a hover tooltip from a buffer's error tags. GetQuickInfoItemAsync maps the trigger
 * point into the current snapshot and asks the lazily created aggregator for IErrorTag spans on
 * that line. It returns the first tag whose span contains the point and carries tooltip content.
 * Dispose sets a flag that makes later requests return null, and it disposes the aggregator only
 * if one was ever created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace VsGoToMarket.QuickInfo;

/// <summary>
/// Add text to quick info for error tags if there is any. This is consumed by the Quick Info provider.
/// </summary>
internal class ErrorQuickInfoSource(ITextBuffer textBuffer, Lazy<ITagAggregator<IErrorTag>> tagger) : IAsyncQuickInfoSource
{
    private bool _isDisposed;
    private ITextBuffer _textBuffer = textBuffer;
    private Lazy<ITagAggregator<IErrorTag>> _tagger = tagger;

    public Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
    {
        if (_isDisposed)
        {
            return Task.FromResult<QuickInfoItem>(null);
        }

        SnapshotPoint? triggerPoint = session.GetTriggerPoint(_textBuffer.CurrentSnapshot);
        if (triggerPoint.HasValue)
        {
            ITextSnapshotLine line = triggerPoint.Value.GetContainingLine();
            IEnumerable<IMappingTagSpan<IErrorTag>> tagSpans;
            try
            {
                // Reading Value builds the aggregator on the first hover. If the aggregator has
                // been disposed meanwhile, GetTags throws ObjectDisposedException and the hover
                // gets no tooltip instead of an error.
                tagSpans = _tagger.Value.GetTags(line.Extent);
            }
            catch (ObjectDisposedException)
            {
                return Task.FromResult<QuickInfoItem>(null);
            }

            foreach (IMappingTagSpan<IErrorTag> tagSpan in tagSpans)
            {
                NormalizedSnapshotSpanCollection span = tagSpan.Span.GetSpans(_textBuffer.CurrentSnapshot);
                // A mapping span can map to no snapshot span or to several. Unmapped tags are
                // skipped, and for the rest only the first span is tested against the point.
                if (span.Count <= 0)
                {
                    continue;
                }

                SnapshotSpan snapshotSpan = span[0];
                if (snapshotSpan.Contains(triggerPoint.Value) && tagSpan.Tag.ToolTipContent != null)
                {
                    return Task.FromResult(new QuickInfoItem(_textBuffer.CurrentSnapshot.CreateTrackingSpan(snapshotSpan, SpanTrackingMode.EdgeInclusive), tagSpan.Tag.ToolTipContent));
                }
            }
        }

        return Task.FromResult<QuickInfoItem>(null);
    }

    public void Dispose()
    {
        _isDisposed = true;
        // Checking IsValueCreated keeps Dispose from creating an aggregator only to dispose it.
        if (_tagger.IsValueCreated)
        {
            _tagger.Value.Dispose();
        }
    }
}
