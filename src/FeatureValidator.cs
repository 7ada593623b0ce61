using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VsGoToMarket
{
    /// <summary>
    /// Validates feature pages with the rules of Validator and tells the editor's taggers of the
    /// result. Results are kept per page while the file is unchanged and the cache has not expired.
    /// </summary>
    static class FeatureValidator
    {
        private static readonly ConcurrentDictionary<string, (DateTime cacheTime, Error[] errors)> _cache = new();

        public static event EventHandler<IEnumerable<Error>> Validated;

        public static IEnumerable<Error> Validate(Feature feature)
        {
            if (!_cache.TryGetValue(feature.FileName, out var cached) ||
                DateTime.Now - cached.cacheTime >= CacheManager.GetCacheExpiry(CacheType.ValidationResults) ||
                CacheManager.IsFileModified(feature.FileName, cached.cacheTime))
            {
                cached = (DateTime.Now, feature.GetErrors().Cast<Error>().ToArray());
                _cache[feature.FileName] = cached;
            }

            Validated?.Invoke(feature, cached.errors);
            return cached.errors;
        }

        public static void ClearCache()
        {
            _cache.Clear();
        }
    }
}
