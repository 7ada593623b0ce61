/*
 * Describes one release index YAML file, and its position among sibling indexes, from the file
 * name and content. The config regex YamlFormat, with named groups version, moniker, level and
 * month, is applied to the name to set Version, Moniker, Level or Month. The lists under files,
 * releasenotes and defaultOpenFeatureFile become Feature objects read from the sibling "content"
 * folder, through sync or async paths. PreviousIndex steps back one release, and
 * FeatureFirstIntroducedIn follows that chain recursively. Directory listings used by
 * PreviousIndex are cached in static dictionaries shared by all instances for two minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using YamlDotNet.RepresentationModel;

namespace VsGoToMarket
{
    class Index
    {
        Config _config;
        /// <summary>
        /// A cached listing counts only when both dictionaries hold its key and the recorded time
        /// is under _cacheExpiry old.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string[]> _directoryFileCache = new ConcurrentDictionary<string, string[]>();
        private static readonly ConcurrentDictionary<string, DateTime> _directoryCacheTime = new ConcurrentDictionary<string, DateTime>();
        private static readonly TimeSpan _cacheExpiry = TimeSpan.FromMinutes(2);

        public Index(string fullPath) : this(fullPath, null)
        {
        }

        /// <summary>
        /// ParseFileName runs here, so an Index whose name does not match the config pattern throws
        /// during construction.
        /// </summary>
        public Index(string fullPath, Config config)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
            // A config passed in is used as it is; only without one is it loaded from disk.
            _config = config;
            ParseFileName();
        }

        public string FileName { get; }

        public string FullPath { get; }

        public bool IsPreview { get; private set; }

        /// <summary>
        /// For a preview, major version 18 gives "Insiders" and any other major gives "Preview". A
        /// GA index gives an empty string.
        /// </summary>
        public string PreviewLabel => IsPreview ? Version?.Major == 18 ? "Insiders" : "Preview" : "";

        /// <summary>
        /// Month keeps DateTime.MinValue unless a GA file name carried a month name that could be
        /// parsed.
        /// </summary>
        public bool IsMonthlyUpdate => Month > DateTime.MinValue;

        public int Level { get; private set; }

        public DateTime Month { get; private set; }

        public Version Version { get; private set; }

        public string Moniker { get; private set; }

        /// <summary>
        /// A new Index is built on every access, so callers that read it twice construct and parse
        /// it twice.
        /// </summary>
        public Index PreviousIndex => GetPreviousIndex();

        private Index GetPreviousIndex()
        {
            if (Level > 1)
            {   // Within the same version
                // Example: moniker "Preview" at level 3 turns "...Preview3.yml" into
                // "...Preview2.yml".
                return new Index(FullPath.Replace($"{Moniker}{Level}.yml", $"{Moniker}{Level - 1}.yml"));
            }

            string previousMonth;
            string previous;

            if (IsMonthlyUpdate)
            {   // Switching between versions
                // Example: "-March.yml" becomes "-February.yml" if that file exists, otherwise the
                // plain GA file without a month. January steps back to "December", since only the
                // month name is used.
                previousMonth = Month.AddMonths(-1).ToString("MMMM");
                previous = FullPath.Replace($"-{Month:MMMM}.yml", "-" + previousMonth + ".yml");

                if (File.Exists(previous))
                {
                    return new Index(previous);
                }
                else
                {
                    return new Index(FullPath.Replace($"-{Month:MMMM}.yml", ".yml"));
                }
            }
            else
            {
                // This covers GA files without a month and previews at level 0 or 1. Every sibling
                // .yml whose name matches the pattern with a numeric level is collected, and a
                // duplicate level makes Dictionary.Add throw.
                string folder = Path.GetDirectoryName(FullPath);
                string[] files = GetCachedDirectoryFiles(folder, "*.yml");
                Dictionary<int, string> options = new Dictionary<int, string>();

                foreach (var file in files)
                {
                    Match match = Regex.Match(Path.GetFileName(file), _config.YamlFormat);
                    if (match.Success)
                    {
                        var levelStr = match.Groups["level"]?.Value;
                        if (levelStr != null && Int32.TryParse(levelStr, out var level))
                        {
                            options.Add(level, file);
                        }
                    }
                }

                if (options.Count > 0)
                {
                    // Example: a GA file (Level 0) next to Preview1 to Preview3 gets Preview3. A
                    // Level 1 preview gets null, because no level found is below 1.
                    int nearest = options.Max(kv => kv.Key);

                    if (Level == 0 || nearest < Level)
                    {
                        return new Index(options[nearest]);
                    }
                }
            }

            // Null ends the chain that FeatureFirstIntroducedIn walks.
            return null;
        }

        /// <summary>
        /// Gets all files in a directory with caching to avoid repeated file system calls
        /// </summary>
        private string[] GetCachedDirectoryFiles(string directory, string searchPattern)
        {
            var cacheKey = $"{directory}|{searchPattern}";
            
            if (_directoryFileCache.TryGetValue(cacheKey, out var cachedFiles) &&
                _directoryCacheTime.TryGetValue(cacheKey, out var cacheTime) &&
                DateTime.Now - cacheTime < _cacheExpiry)
            {
                return cachedFiles;
            }

            // A failed listing returns an empty array and is not cached, so the next call tries
            // the directory again.
            try
            {
                var files = Directory.GetFiles(directory, searchPattern);
                _directoryFileCache[cacheKey] = files;
                _directoryCacheTime[cacheKey] = DateTime.Now;
                return files;
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Each read of these properties reads and parses the YAML again, and the sync versions do
        /// so lazily, only when enumerated.
        /// </summary>
        public IEnumerable<Feature> DefaultOpenFiles => PopulateDocuments("defaultOpenFeatureFile");

        public IEnumerable<Feature> WhatsNew => PopulateDocuments("files");

        public IEnumerable<Feature> ReleaseNotes => PopulateDocuments("releasenotes");

        public async Task<IEnumerable<Feature>> GetDefaultOpenFilesAsync() => await PopulateDocumentsAsync("defaultOpenFeatureFile").ConfigureAwait(false);

        public async Task<IEnumerable<Feature>> GetWhatsNewAsync() => await PopulateDocumentsAsync("files").ConfigureAwait(false);

        public async Task<IEnumerable<Feature>> GetReleaseNotesAsync() => await PopulateDocumentsAsync("releasenotes").ConfigureAwait(false);

        public string ReleaseDate => PopulateReleaseDate();

        public async Task<string> GetReleaseDateAsync() => await PopulateReleaseDateAsync().ConfigureAwait(false);

        /// <summary>
        /// Walks back while the previous index still lists the feature, and returns the oldest
        /// index in that unbroken run. Example: if Preview3 and Preview2 list it but Preview1 does
        /// not, Preview2 is returned.
        /// </summary>
        public Index FeatureFirstIntroducedIn(Feature feature)
        {
            if (PreviousIndex?.HasFeature(feature) ?? false)
            {
                return PreviousIndex.FeatureFirstIntroducedIn(feature);
            }

            return this;
        }

        private bool HasFeature(Feature feature)
        {
            return WhatsNew.Contains(feature) || ReleaseNotes.Contains(feature);
        }

        public Config Config => _config ?? (_config = Config.Load(FullPath));

        /// <summary>
        /// The constructor has already filled _config through ParseFileName, so the load here only
        /// runs if that field is still null.
        /// </summary>
        public async Task<Config> GetConfigAsync() => _config ?? (_config = await Config.LoadAsync(FullPath).ConfigureAwait(false));

        private string PopulateReleaseDate()
        {
            try
            {
                var yamlContent = Helpers.ReadFile(FullPath);

                // Check if file contains the releasedate field before parsing
                if (!yamlContent.Contains("releasedate:"))
                    return null;

                var yaml = ReadYaml(yamlContent);
                return (yaml.RootNode["releasedate"] as YamlScalarNode)?.Value;
            }
            catch (Exception ex)
            {
                throw new FileFormatException($"'releasedate' property missing in {FileName}", ex);
            }
        }

        private async Task<string> PopulateReleaseDateAsync()
        {
            try
            {
                var yamlContent = await Helpers.ReadFileAsync(FullPath).ConfigureAwait(false);
                
                // Check if file contains the releasedate field before parsing
                if (!yamlContent.Contains("releasedate:"))
                    return null;

                var yaml = ReadYaml(yamlContent);
                return (yaml.RootNode["releasedate"] as YamlScalarNode)?.Value;
            }
            catch (Exception ex)
            {
                throw new FileFormatException($"'releasedate' property missing in {FileName}", ex);
            }
        }

        private IEnumerable<Feature> PopulateDocuments(string node)
        {
            string yamlContent = Helpers.ReadFile(FullPath);

            // Early check before parsing
            if (!yamlContent.Contains(node))
                yield break;

            YamlSequenceNode entries = ReadYaml(yamlContent).RootNode[node] as YamlSequenceNode;

            if (entries == null)
                yield break;

            var directory = Path.GetDirectoryName(FullPath);
            var contentDir = Path.Combine(directory, "content");
            // Non-scalar entries are skipped, and entries whose file does not exist are dropped
            // without an error.
            foreach (var child in entries.Children.OfType<YamlScalarNode>())
            {
                string fileName = ResolveContentFileName(child.Value);
                FileInfo file = new FileInfo(Path.Combine(contentDir, fileName));

                if (file.Exists)
                {
                    yield return new Feature(file.FullName);
                }
            }
        }

        private async Task<IEnumerable<Feature>> PopulateDocumentsAsync(string node)
        {
            string yamlContent = await Helpers.ReadFileAsync(FullPath).ConfigureAwait(false);

            // Early check before parsing
            if (!yamlContent.Contains(node))
                return Array.Empty<Feature>();

            YamlSequenceNode entries = ReadYaml(yamlContent).RootNode[node] as YamlSequenceNode;

            if (entries == null)
                return Array.Empty<Feature>();

            var directory = Path.GetDirectoryName(FullPath);
            var contentDir = Path.Combine(directory, "content");
            var tasks = new List<Task<Feature>>();

            foreach (var child in entries.Children.OfType<YamlScalarNode>())
            {
                string fileName = ResolveContentFileName(child.Value);
                FileInfo file = new FileInfo(Path.Combine(contentDir, fileName));

                if (file.Exists)
                {
                    tasks.Add(Feature.LoadAsync(file.FullName));
                }
            }

            // Features load in parallel, and WhenAll returns them in the same order as their YAML
            // entries.
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Entries beginning with a version folder such as "17.8/foo.md" point into another
        /// version's content. They become "../../17.8/content/foo.md", which, joined to this
        /// index's content folder, resolves to a "17.8/content" folder beside this index's parent
        /// folder. Other names are returned unchanged.
        /// </summary>
        private static string ResolveContentFileName(string fileName)
        {
            Match versionedContentDirectory = Regex.Match(fileName, @"^[0-9][0-9]\.[0-9][0-9]?/");

            if (!versionedContentDirectory.Success)
                return fileName;

            return fileName.Replace(versionedContentDirectory.Value, "../../" + versionedContentDirectory.Value + "content/");
        }

        private YamlDocument ReadYaml(string yaml)
        {
            using (StringReader reader = new StringReader(yaml))
            {
                YamlStream yamlStream = new YamlStream();
                yamlStream.Load(reader);
                // Only the first YAML document in the stream is used.
                return yamlStream.Documents[0];
            }
        }

        /// <summary>
        /// Matches the name without its extension. Version.Parse throws if the version group is
        /// empty or malformed. A GA month name such as "March" becomes 1 March of the current year.
        /// For non-GA monikers, Level stays 0 when the level group is empty.
        /// </summary>
        private void ParseFileName()
        {
            string fileName = Path.GetFileNameWithoutExtension(FullPath);

            if (_config == null)
                _config = Config.Load(FullPath);

            if (_config?.YamlFormat == null)
                throw new InvalidOperationException("Could not load config for file '" + Path.GetFileName(FullPath) + "'");

            Match match = new Regex(_config.YamlFormat).Match(fileName);
            if (!match.Success)
                throw new InvalidOperationException("File name doesn't follow the valid pattern ('" + Path.GetFileName(FullPath) + "')");

            Version = Version.Parse(match.Groups["version"].Value);
            Moniker = match.Groups["moniker"].Value;

            if (match.Groups["moniker"].Value.Equals("GA", StringComparison.OrdinalIgnoreCase))
            {
                IsPreview = false;
                var monthStr = match.Groups["month"].Value;
                if (!String.IsNullOrEmpty(monthStr) && DateTime.TryParse($"1 {monthStr}, {DateTime.Now.Year}", out var month))
                {
                    Month = month;
                }
            }
            else
            {
                var levelStr = match.Groups["level"]?.Value;
                if (levelStr != null && Int32.TryParse(levelStr, out var level))
                {
                    Level = level;
                }
                IsPreview = true;
            }
        }

        /// <summary>
        /// Clears the directory file cache. Should be called when the file system changes.
        /// </summary>
        public static void ClearCache()
        {
            _directoryFileCache.Clear();
            _directoryCacheTime.Clear();
        }
    }
}
