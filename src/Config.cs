using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VsGoToMarket
{
    /// <summary>
    /// The JSON .gtmconfig file at the top of a GTM folder tree. Loaded configs are kept per config
    /// file while it is unchanged and younger than the configuration cache expiry.
    /// </summary>
    class Config
    {
        private static readonly ConcurrentDictionary<string, (Config config, DateTime cacheTime)> _cache = new();

        public string BaseDir { get; set; }

        public string YamlFormat { get; set; }

        public List<string> Areas { get; set; }

        /// <summary>
        /// Reads the given .gtmconfig, or for any other file the nearest one above it; null when
        /// there is none.
        /// </summary>
        public static Config Load(string path)
        {
            string configFile = path.EndsWith(".gtmconfig", StringComparison.OrdinalIgnoreCase) ? Path.GetFullPath(path) : Helpers.FindConfigFile(path);

            if (configFile == null)
                return null;

            if (_cache.TryGetValue(configFile, out var cached) &&
                DateTime.Now - cached.cacheTime < CacheManager.GetCacheExpiry(CacheType.Configuration) &&
                !CacheManager.IsFileModified(configFile, cached.cacheTime))
            {
                return cached.config;
            }

            Config config = JsonConvert.DeserializeObject<Config>(Helpers.ReadFile(configFile));
            _cache[configFile] = (config, DateTime.Now);
            return config;
        }

        public static Task<Config> LoadAsync(string path) => Task.Run(() => Load(path));

        public static void ClearCache()
        {
            _cache.Clear();
        }

        public static void ClearCache(string filePath)
        {
            _cache.TryRemove(filePath, out _);
        }
    }
}
