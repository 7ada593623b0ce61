/*
 * Shows a description tooltip for a front-matter key under the pointer. If the point lies past the
 * start of a later line beginning with "---", no tooltip is given. Otherwise the point is widened
 * to its run of letters and digits, and that word is looked up in
 * FrontMatterCompletionSource._keyItems. The value found is split at its first ']' into a bold
 * key-and-definition line and a description line. Exceptions are logged and yield no tooltip.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using VsGoToMarket.Completion;

namespace VsGoToMarket.QuickInfo;

/// <summary>
/// Provides a quick-info message for front matter descriptions upon hovering over a front matter identifier.
/// </summary>
internal class HeaderQuickInfoSource : IAsyncQuickInfoSource
{
    private readonly ITextBuffer _textBuffer;

    public HeaderQuickInfoSource(ITextBuffer textBuffer) => _textBuffer = textBuffer;

    public Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
    {
        SnapshotPoint? triggerPoint = session.GetTriggerPoint(_textBuffer.CurrentSnapshot);

        if (!triggerPoint.HasValue)
        {
            return Task.FromResult<QuickInfoItem>(null);
        }

        // Check for an end hyphen.
        foreach (ITextSnapshotLine line in _textBuffer.CurrentSnapshot.Lines.Skip(1))
        {
            // The first line is skipped as the opening delimiter. A point exactly at the start of
            // a closing line is not greater than that start, so it still passes; any point further
            // along that line or below it is body text.
            if (line.GetText().StartsWith("---") && triggerPoint > line.Start)
            {
                return Task.FromResult<QuickInfoItem>(null);
            }
        }

        try
        {
            var trackingspan = WordUnderCaret(triggerPoint.Value, out string name);
            if (trackingspan != null && FrontMatterCompletionSource._keyItems.TryGetValue(name, out var value))
            {
                // Example: "[string] Page title" gives definitionParts "[string]", and
                // descriptionParts becomes a newline plus "Page title". Without a ']', IndexOf
                // returns -1, the definition is empty and the whole value becomes the description.
                var definitionParts = value.Substring(0, value.IndexOf(']') + 1);
                var descriptionParts = Environment.NewLine + value.Substring(definitionParts.Length).Trim();
                var quickInfoContentDefinition = new ContainerElement(
                    ContainerElementStyle.Stacked,
                    new ClassifiedTextElement(
                        new ClassifiedTextRun(PredefinedClassificationTypeNames.Identifier, name + " ", ClassifiedTextRunStyle.Bold),
                        new ClassifiedTextRun(PredefinedClassificationTypeNames.Text, definitionParts)),
                    new ClassifiedTextElement(
                        new ClassifiedTextRun(PredefinedClassificationTypeNames.Text, descriptionParts)));
                return Task.FromResult(new QuickInfoItem(trackingspan, quickInfoContentDefinition));
            }
        }
        catch (Exception ex)
        {
            ex.Log();
        }

        return Task.FromResult<QuickInfoItem>(null);
    }

    /// <summary>
    /// Scans left and then right from the point over letters and digits only, so hyphens,
    /// underscores and spaces end the word. Example: in "title: x" with the point at offset 2,
    /// start falls to 0 and end rises to 5, giving "title" and a span over those five characters.
    /// </summary>
    private ITrackingSpan WordUnderCaret(SnapshotPoint point, out string word)
    {
        ITextSnapshotLine line = point.GetContainingLine();
        int offset = point.Position - line.Start.Position;
        var lineText = line.GetTextIncludingLineBreak();

        int start = offset;
        while (start > 0 && char.IsLetterOrDigit(lineText[start - 1]))
        {
            start--;
        }

        int end = offset;
        while (end < lineText.Length && char.IsLetterOrDigit(lineText[end]))
        {
            end++;
        }

        word = lineText.Substring(start, end - start);

        return point.Snapshot.CreateTrackingSpan(start + line.Start.Position, end - start, SpanTrackingMode.EdgeExclusive);
    }

    public void Dispose()
    {
        // This source does not perform any cleanup.
    }
}
