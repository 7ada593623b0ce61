using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Markdig;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace VsGoToMarket
{
    /// <summary>
    /// One feature page: a YAML header between "---" lines, then markdown. Two features are equal
    /// when they stand for the same file, whenever each was made.
    /// </summary>
    class Feature
    {
        private static readonly MarkdownPipeline _pipeline = new MarkdownPipelineBuilder().UseYamlFrontMatter().UsePreciseSourceLocation().Build();

        // Parsed pages are kept per path together with the file's last-write time.
        private static readonly ConcurrentDictionary<string, (DateTime timestamp, Page page)> _cache = new();

        private readonly Page _page;

        public Feature(string fileName)
        {
            FileName = fileName;
            DateTime timestamp = File.GetLastWriteTimeUtc(fileName);

            if (!_cache.TryGetValue(fileName, out var cached) || cached.timestamp != timestamp)
            {
                cached = (timestamp, new Page(Helpers.ReadFile(fileName)));
                _cache[fileName] = cached;
            }

            _page = cached.page;
        }

        public static Task<Feature> LoadAsync(string fileName) => Task.Run(() => new Feature(fileName));

        public string FileName { get; }

        /// <summary>
        /// The whole file; the positions of Markdown's spans are offsets into it.
        /// </summary>
        public string RawText => _page.RawText;

        public MarkdownDocument Markdown => _page.Markdown;

        public IReadOnlyDictionary<string, string> RawHeaders => _page.Headers;

        public bool FrontMatterMalformed => _page.FrontMatterMalformed;

        public string Title => GetHeader("title");

        public string Description => GetHeader("description");

        public string FeatureID => GetHeader("featureId");

        public string Author => GetHeader("author");

        public string Area => GetHeader("area");

        public string FeatureFlagName => GetHeader("featureFlagName");

        public string OptionPageId => GetHeader("optionPageId");

        public string LearnMoreUrl => GetHeader("learnMoreUrl");

        public string DevComUrl => GetHeader("devComUrl");

        public string SurveyUrl => GetHeader("surveyUrl");

        public string ThumbnailImage => GetHeader("thumbnailImage");

        /// <summary>
        /// An absent key gives null and a key without a value gives an empty string.
        /// </summary>
        private string GetHeader(string key) => _page.Headers.TryGetValue(key, out string value) ? value : null;

        /// <summary>
        /// Resolves a path written in the page, such as "../media/x.png", against the page's folder.
        /// </summary>
        public FileInfo MakeAbsolute(string url)
        {
            return new FileInfo(Path.Combine(Path.GetDirectoryName(FileName), url));
        }

        public FileInfo GetThumbnail()
        {
            return string.IsNullOrWhiteSpace(ThumbnailImage) ? null : MakeAbsolute(ThumbnailImage);
        }

        /// <summary>
        /// The full paths of the images and videos that the page shows.
        /// </summary>
        public IEnumerable<string> GetMediaFiles()
        {
            return Markdown.Descendants<LinkInline>().Where(l => l.IsImage).Select(l => MakeAbsolute(l.Url).FullName);
        }

        public override bool Equals(object obj)
        {
            return obj is Feature other && string.Equals(FileName, other.FileName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(FileName);
        }

        /// <summary>
        /// Drops the parsed page of the file, or of every file when filePath is null.
        /// </summary>
        public static void ClearCache(string filePath)
        {
            if (filePath == null)
            {
                _cache.Clear();
            }
            else
            {
                _cache.TryRemove(filePath, out _);
            }
        }

        private class Page
        {
            public Page(string rawText)
            {
                RawText = rawText;
                Markdown = Markdig.Markdown.Parse(rawText, _pipeline);

                YamlFrontMatterBlock frontMatter = Markdown.Descendants<YamlFrontMatterBlock>().FirstOrDefault();

                if (frontMatter == null)
                    return;

                try
                {
                    var yaml = new YamlStream();
                    yaml.Load(new StringReader(frontMatter.Lines.ToString()));

                    // Only scalar values are kept; lists such as tags and objects such as
                    // telemetry are left out.
                    var root = (YamlMappingNode)yaml.Documents[0].RootNode;
                    foreach (var entry in root.Children.Where(e => e.Key is YamlScalarNode && e.Value is YamlScalarNode))
                    {
                        Headers[((YamlScalarNode)entry.Key).Value] = ((YamlScalarNode)entry.Value).Value;
                    }
                }
                catch (Exception ex) when (ex is YamlException || ex is InvalidCastException || ex is ArgumentException)
                {
                    FrontMatterMalformed = true;
                }
            }

            public string RawText { get; }

            public MarkdownDocument Markdown { get; }

            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

            public bool FrontMatterMalformed { get; }
        }
    }
}
