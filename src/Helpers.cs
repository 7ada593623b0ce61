using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VsGoToMarket
{
    /// <summary>
    /// Both caches are static and shared across the process. Keys are path strings exactly as
    /// passed, so "C:\a.txt" and "c:\A.TXT" get separate entries.
    /// </summary>
    internal static class Helpers
    {
        // Cache for directory existence checks
        private static readonly ConcurrentDictionary<string, bool> _gtmDirectoryCache = new ConcurrentDictionary<string, bool>();

        // Cache for file contents with timestamp
        private static readonly ConcurrentDictionary<string, (string content, DateTime timestamp)> _fileContentCache =
            new ConcurrentDictionary<string, (string, DateTime)>();

        public static string Truncate(this string value, int maxChars)
        {
            // The result can be three characters longer than maxChars: "abcdef" with maxChars 4
            // gives "abcd...".
            return value.Length > maxChars ? value.Substring(0, maxChars) + "..." : value;
        }

        public static void RecreateDirectory(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                try
                {
                    // A failed delete is swallowed, so old contents may remain when
                    // EnsureOutputPath runs.
                    Directory.Delete(directoryPath, true);
                }
                catch
                {
                    // ignored
                }
            }

            PackageUtilities.EnsureOutputPath(directoryPath);
        }

        /// <summary>
        /// Reads a file with caching based on modification time
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <returns>The content of the file</returns>
        public static string ReadFile(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);

                // Check if we have a cached version with the same timestamp
                if (_fileContentCache.TryGetValue(filePath, out var cachedItem) &&
                    cachedItem.timestamp == fileInfo.LastWriteTimeUtc)
                {
                    return cachedItem.content;
                }

                // File not cached or has been modified, read it
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var textReader = new StreamReader(fileStream))
                {
                    string fileContent = textReader.ReadToEnd();
                    // Later reads check only the last-write time, so a change that leaves that
                    // time unchanged returns the cached text.
                    _fileContentCache[filePath] = (fileContent, fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue);
                    return fileContent;
                }
            }
            catch
            {
                // If we get an exception but have cached content, return that instead
                if (_fileContentCache.TryGetValue(filePath, out var cachedItem))
                {
                    return cachedItem.content;
                }

                // With no cached text, a failure yields an empty string, the same result as an
                // empty file.
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads a file asynchronously with caching based on modification time
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <returns>Task that resolves to the content of the file</returns>
        public static async Task<string> ReadFileAsync(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);

                // Check if we have a cached version with the same timestamp
                if (_fileContentCache.TryGetValue(filePath, out var cachedItem) &&
                    cachedItem.timestamp == fileInfo.LastWriteTimeUtc)
                {
                    return cachedItem.content;
                }

                // File not cached or has been modified, read it
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
                using (var textReader = new StreamReader(fileStream))
                {
                    // ConfigureAwait(false) lets the rest, including the cache write, run off the
                    // caller's context. This method shares its cache with ReadFile.
                    string fileContent = await textReader.ReadToEndAsync().ConfigureAwait(false);
                    _fileContentCache[filePath] = (fileContent, fileInfo.Exists ? fileInfo.LastWriteTimeUtc : DateTime.MinValue);
                    return fileContent;
                }
            }
            catch
            {
                // If we get an exception but have cached content, return that instead
                if (_fileContentCache.TryGetValue(filePath, out var cachedItem))
                {
                    return cachedItem.content;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Checks if a file is located within a GTM directory with caching
        /// </summary>
        /// <param name="filePath">The file path to check</param>
        /// <returns>True if the file is in a GTM directory, false otherwise</returns>
        public static bool IsFileInGtmDirectory(string filePath)
        {
            // Results are cached per directory, so all files in one folder share one answer, kept
            // until ClearCache even if a .gtmconfig is added or removed.
            var directory = Path.GetDirectoryName(filePath);

            // A bare file name or a root path has no directory, so the answer is false and nothing
            // is cached.
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }

            // Check if we already have this result cached
            if (_gtmDirectoryCache.TryGetValue(directory, out var cachedResult))
            {
                return cachedResult;
            }

            // Calculate the result
            bool result = IsFileInGtmDirectoryCore(filePath);

            // Cache and return the result
            _gtmDirectoryCache[directory] = result;
            return result;
        }

        /// <summary>
        /// The actual implementation of the GTM directory check
        /// </summary>
        private static bool IsFileInGtmDirectoryCore(string filePath)
        {
            return FindConfigFile(filePath) != null;
        }

        /// <summary>
        /// The nearest .gtmconfig file in the file's folder or above it, or null when there is none
        /// </summary>
        public static string FindConfigFile(string filePath)
        {
            // The loop stops at the root, whose Parent is null, so a .gtmconfig at the drive root
            // is never checked.
            var dir = new FileInfo(filePath).Directory;

            // Traverse up the directory tree looking for a .gtmconfig file
            while (dir?.Parent != null)
            {
                var configFile = dir.EnumerateFiles("*.gtmconfig", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (configFile != null)
                {
                    return configFile.FullName;
                }

                dir = dir.Parent;
            }

            return null;
        }

        /// <summary>
        /// Clears all caches
        /// </summary>
        public static void ClearCache()
        {
            _gtmDirectoryCache.Clear();
            _fileContentCache.Clear();
        }

        /// <summary>
        /// Clears the cache for a specific file
        /// </summary>
        /// <param name="filePath">The path to the file to clear the cache for</param>
        public static void ClearFileCache(string filePath)
        {
            // Only the content entry is removed; cached directory answers stay.
            _fileContentCache.TryRemove(filePath, out _);
        }
    }
}
