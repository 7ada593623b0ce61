/*
 * Offers completion for the settings block that runs from the top of a document to the next line
 * reading "---". InitializeCompletion decides whether a session starts: the buffer's file must
 * pass Helpers.IsFileInGtmDirectory, the trigger must not be a digit, punctuation, newline or
 * deletion, and the caret must lie at or before that closing line. It then picks the span to
 * replace. GetCompletionContextAsync reads the text before the caret on its line: with no colon it
 * offers the setting names from _keyItems, otherwise it offers values for the named setting.
 * GetDescriptionAsync shows the _keyItems help text for a setting name.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Core.Imaging;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;

namespace VsGoToMarket.Completion
{
    internal class FrontMatterCompletionSource : IAsyncCompletionSource
    {
        // PERF: Cache items in a static.
        private static ImmutableArray<CompletionItem> _keys;
        /// <summary>
        /// One Property icon shared by every item this class creates.
        /// </summary>
        private static readonly ImageElement _icon = new ImageElement(Microsoft.VisualStudio.Imaging.KnownMonikers.Property.ToImageId(), "Property");
        private readonly ITextView _view;
        private readonly ITextStructureNavigatorSelectorService _structureNavigatorSelector;
        /// <summary>
        /// Area names read from Config the first time "area" values are requested; it stays null
        /// and is loaded again on the next request when the load yields no list.
        /// </summary>
        private List<string> _areas;
        /// <summary>
        /// Fixed values offered after "tags:".
        /// </summary>
        private readonly List<string> _tags = new List<string> { "top-story" };

        /// <summary>
        /// Each construction rebuilds the shared static _keys, so the key items name the most
        /// recently created instance as their source.
        /// </summary>
        public FrontMatterCompletionSource(ITextView view, ITextStructureNavigatorSelectorService structureNavigatorSelector)
        {
            _view = view;
            _structureNavigatorSelector = structureNavigatorSelector;
            _keys = GenerateItems();
        }

        public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session, CompletionTrigger trigger, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken token)
        {
            // Only the text from the line start up to the caret is examined, so a colon after the
            // caret does not count.
            SnapshotPoint start = triggerLocation.GetContainingLine().Start;
            var span = new SnapshotSpan(start, triggerLocation);
            var line = triggerLocation.Snapshot.GetText(span);

            // No colon yet means the caret is still on a setting name, so every key is offered.
            if (line.IndexOf(':') == -1)
            {
                return new CompletionContext(_keys);
            }

            // The pattern is not anchored and captures the word right before the colon, with
            // non-word characters allowed between them; for "  area: W" the capture is "area".
            Regex regex = new Regex(@"\W*(\w+)\W*:");
            Match match = regex.Match(line);

            // A line the pattern does not match yields an empty key, which falls through to the
            // null return.
            string key = match.Success && match.Groups.Count > 0 && match.Groups[1].Success ? match.Groups[1].Value : string.Empty;

            if (key == "area")
            {
                // Everything after this point, including the config load keyed by the buffer's
                // file name, runs on the main thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                if (_areas == null)
                {
                    // Config is loaded at most once per successful load; later "area" requests
                    // reuse _areas.
                    Config config = await Config.LoadAsync(triggerLocation.Snapshot.TextBuffer.GetFileName());
                    _areas = config?.Areas;
                }

                if (_areas != null)
                {
                    return new CompletionContext(_areas.Select(i => new CompletionItem(i, this, _icon)).ToImmutableArray());
                }
            }
            else if (key == "tags")
            {
                return new CompletionContext(_tags.Select(i => new CompletionItem(i, this, _icon)).ToImmutableArray());
            }
            else if (key == "restartRequired")
            {
                return new CompletionContext(new[] { "true", "false" }.Select(i => new CompletionItem(i, this, _icon)).ToImmutableArray());
            }

            // Unknown keys, and "area" when no area list could be loaded, give null instead of a
            // context.
            return null;
        }

        /// <summary>
        /// One item per _keyItems key, with the key as display text so GetDescriptionAsync can look
        /// it up again.
        /// </summary>
        private ImmutableArray<CompletionItem> GenerateItems()
        {
            return _keyItems.Select(i => new CompletionItem(i.Key, this, _icon)).ToImmutableArray();
        }
        
        public Task<object> GetDescriptionAsync(IAsyncCompletionSession sessions, CompletionItem item, CancellationToken token)
        {
            // Value items such as "true" or tag names normally have no entry and get no
            // description.
            if (!_keyItems.TryGetValue(item.DisplayText, out var description))
                return Task.FromResult<object>(null);
            return Task.FromResult<object>(description);
        }

        public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
        {
            if (!Helpers.IsFileInGtmDirectory(_view.TextBuffer.GetFileName()))
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            // ':' and '-' count as punctuation, so typing them never starts a session here;
            // neither do digits, Enter or deletions.
            if (char.IsNumber(trigger.Character) || char.IsPunctuation(trigger.Character) || trigger.Character == '\n' || trigger.Reason == CompletionTriggerReason.Deletion)
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            // Finds where the settings block ends: the first line after the first two whose
            // trimmed text is "---". For "---", "title: x", "---" that is the start of the third
            // line. If no such line exists, settingsEnd stays 0 and any caret past the document
            // start is rejected.
            int settingsEnd = 0;
            for (int i = 0; i < _view.TextSnapshot.LineCount; i++)
            {
                ITextSnapshotLine line = _view.TextSnapshot.GetLineFromLineNumber(i);
                string text = line.GetText();

                if (i > 1 && text.Trim() == "---")
                {
                    settingsEnd = line.Start.Position;
                    break;
                }
            }

            // The strict comparison keeps a caret at the very start of the closing "---" line
            // inside the block.
            if (triggerLocation.Position > settingsEnd)
            {
                return CompletionStartData.DoesNotParticipateInCompletion;
            }

            SnapshotSpan tokenSpan = FindTokenSpanAtPosition(triggerLocation);

            return new CompletionStartData(CompletionParticipation.ProvidesItems, tokenSpan);
        }

        /// <summary>
        /// Takes the editor's word extent at the caret, steps back one character when the caret
        /// sits just after a word, then trims surrounding quotes and a trailing line break so the
        /// span covers only the value text.
        /// </summary>
        private SnapshotSpan FindTokenSpanAtPosition(SnapshotPoint triggerLocation)
        {
            ITextStructureNavigator navigator = _structureNavigatorSelector.GetTextStructureNavigator(triggerLocation.Snapshot.TextBuffer);

            TextExtent extent = navigator.GetExtentOfWord(triggerLocation);

            // When the extent at the caret is whitespace or has no letter or digit (the caret on a
            // colon or quote right after a word), the word ending just before the caret is used
            // instead; position 0 has no previous character to step back to.
            if (triggerLocation.Position > 0 && (!extent.IsSignificant || !extent.Span.GetText().Any(char.IsLetterOrDigit)))
            {
                extent = navigator.GetExtentOfWord(triggerLocation - 1);
            }

            ITrackingSpan tokenSpan = triggerLocation.Snapshot.CreateTrackingSpan(extent.Span, SpanTrackingMode.EdgeInclusive);
            ITextSnapshot snapshot = triggerLocation.Snapshot;
            string line = tokenSpan.GetText(snapshot);

            // Whitespace-only extents become an empty span at the caret, so the chosen item is
            // inserted there.
            if (string.IsNullOrWhiteSpace(line))
                return new SnapshotSpan(triggerLocation, 0);


            int start = 0;
            int len = 0;

            // Drops one leading quote; for the extent "\"Web\"", start is 1 and the trailing quote
            // sets len to 1, leaving "Web".
            if (line.Length > 0 && line.StartsWith("\""))
                start = 1;

            if (line.Length - start > 0)
            {
                // Longer suffixes are tested first, so a quote before a line break is removed
                // together with the break.
                if (line.EndsWith("\"\r\n"))
                    len = 3;

                else if (line.EndsWith("\r\n"))
                    len = 2;

                else if (line.EndsWith("\"\n"))
                    len = 2;

                else if (line.EndsWith("\n"))
                    len = 1;

                else if (line.EndsWith("\""))
                    len = 1;
            }

            return new SnapshotSpan(tokenSpan.GetStartPoint(snapshot) + start, tokenSpan.GetEndPoint(snapshot) - len);
        }

        /// <summary>
        /// Setting names and their help texts; the keys feed the key items and the values feed
        /// GetDescriptionAsync.
        /// </summary>
        public static readonly Dictionary<string, string> _keyItems = new Dictionary<string, string>()
        {
            // Required settings
            { "title", "[required] A localizable display name for the list entry. Target ~35 characters or less (50 characters is the max before wrapping/ellipses). Avoid non-specific words like \"enhancement\", \"improvement\", etc. in favor of words that more precisely describe the feature." },
            { "description", "[required] A localizable short description for the welcome page. If not specified, the feature will not appear on the welcome page. Should end with a period." },
            { "featureId", "[required] A name that is used internally to refer to this feature. Used in vs/ide/whatsnew/* VS telemetry events." },
            { "author", "[required] Alias of the feature content owner." },
            { "thumbnailImage", "[required] An image file for the welcome page. Path is relative to the content folder. Required if description is specified. You can typically use the same image as in the feature page (no need to resize it, it will be sized to fit a specific width at render time)." },

            // Optional settings
            { "featureFlagName", "[optional] A name that matches a feature flag defined in FeatureFlags.xml. When specified, an \"Enable this feature\" or \"Disable this feature\" button will appear in the selected list item. If the feature flag is found to be missing at runtime (not showing in Preview Features Options page), the feature will be discarded. This can happen when the feature flag does not exist at all, or it exists but not on the current channel (ex: release channel is missing the internal only feature flags)." },
            { "optionPageId", "[optional] A GUID for the tools/options page. When specified, an \"Options\" button will appear in the selected list item. This is ignored if a featureFlagName is specified (the button to enable/disable the feature flag will appear instead of the options button). You can find the GUID for a particular option page in the implementation of the page (it's a .NET attribute)." },
            { "restartRequired", "[optional] Defaults to false. When true, a prompt will appear after the user clicks the \"Enable this feature\" or \"Disable this feature\" button. Requires featureFlagName to be specified as well." },
            { "telemetry", "[optional] A complex object." },
            { "area", "[optional] Is used by release notes to group features. Set to either, .NET, Web, C++, Gaming, Performance, Productivity, or Copilot." },
            { "devComUrl", "[optional] The URL pointing to a feature request or issue on Developer Community, GitHub, or elsewhere." },
            { "surveyUrl", "[optional] The URL pointing to a survey that we'd lke the users to tak." },
            { "learnMoreUrl", "[optional] A link to documentation, a YouTube video, a blog post, or anything else where the user might learn more." },
            { "specUrl", "[optional] A link to the spec for use by the Docs team to start the documentation process." },
            { "tags", "[optional] A list of tags that describes the feature." },
        };
    }
}
