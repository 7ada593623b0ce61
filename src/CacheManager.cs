using System;
using System.Collections.Concurrent;
using System.IO;

namespace VsGoToMarket;

/// <summary>
/// Central cache management for the extension.
/// </summary>
internal static class CacheManager
{
    /// <summary>
    /// Maps a file path to the last time it was registered. Only Cleanup removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _fileWatchers = new();

    /// <summary>
    /// Clears all caches in the extension.
    /// </summary>
    public static void ClearAllCaches()
    {
        // Clear Helpers cache
        Helpers.ClearCache();
        
        // Clear Config cache
        Config.ClearCache();
        
        // Clear all Feature caches
        Feature.ClearCache(null);
        
        // Clear FeatureValidator cache
        FeatureValidator.ClearCache();
        
        // Clear Index cache
        Index.ClearCache();
        
        // Clear IndexValidator cache
        Validation.IndexValidator.ClearCache();
    }
    
    /// <summary>
    /// Clears caches for a specific file.
    /// </summary>
    /// <param name="filePath">File path to clear caches for.</param>
    public static void ClearCacheForFile(string filePath)
    {
        // A null or empty path is ignored, so no cache is cleared.
        if (string.IsNullOrEmpty(filePath))
            return;
        
        // Clear file-specific cache in Helpers
        Helpers.ClearFileCache(filePath);
        
        // Clear feature cache for this file
        Feature.ClearCache(filePath);
        
        // If it's a config file, clear config cache
        if (Path.GetExtension(filePath).Equals(".gtmconfig", StringComparison.OrdinalIgnoreCase))
        {
            // Only .gtmconfig files, in any letter case, touch the configuration cache.
            Config.ClearCache(filePath);
        }
        
        // If it's in a content directory, clear validation cache
        if (filePath.Contains("content") && Path.GetExtension(filePath).Equals(".md", StringComparison.OrdinalIgnoreCase))
        {
            // The "content" test is a case-sensitive substring match anywhere in the path, and it
            // clears the whole validator cache rather than one entry.
            Validation.IndexValidator.ClearCache();
        }
    }
    
    /// <summary>
    /// Checks if a file has been modified since its cache time.
    /// </summary>
    /// <param name="filePath">File path to check.</param>
    /// <param name="cacheTime">Time the cache was created.</param>
    /// <returns>True if the file has been modified.</returns>
    public static bool IsFileModified(string filePath, DateTime cacheTime)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // A deleted file counts as modified. LastWriteTime is local time, so cacheTime must be
            // local too.
            return !fileInfo.Exists || fileInfo.LastWriteTime > cacheTime;
        }
        catch
        {
            // Any path or IO error makes callers reload instead of serving possibly stale data.
            return true; // Assume modified on error for safety
        }
    }
    
    /// <summary>
    /// Gets the expiration time for a specific cache type.
    /// </summary>
    /// <param name="cacheType">Type of cache.</param>
    /// <returns>Timespan for cache validity.</returns>
    public static TimeSpan GetCacheExpiry(CacheType cacheType)
    {
        // Unlisted cache types fall back to two minutes, the same as directory listings.
        return cacheType switch
        {
            CacheType.FileContent => TimeSpan.FromSeconds(30),
            CacheType.DirectoryListing => TimeSpan.FromMinutes(2),
            CacheType.Configuration => TimeSpan.FromMinutes(10),
            CacheType.FeatureFlags => TimeSpan.FromMinutes(5),
            CacheType.ImageDimensions => TimeSpan.FromHours(1),
            CacheType.ValidationResults => TimeSpan.FromMinutes(1),
            _ => TimeSpan.FromMinutes(2)
        };
    }
    
    /// <summary>
    /// Registers a file for monitoring to track when it's accessed.
    /// </summary>
    /// <param name="filePath">File path to monitor.</param>
    public static void RegisterFileForMonitoring(string filePath)
    {
        if (!string.IsNullOrEmpty(filePath))
        {
            // Registering again overwrites the entry and refreshes its time.
            _fileWatchers[filePath] = DateTime.Now;
        }
    }
    
    /// <summary>
    /// Performs periodic cleanup of stale cache entries to prevent memory leaks.
    /// </summary>
    public static void Cleanup()
    {
        // Cleanup file watchers for files that haven't been accessed recently
        var cutoffTime = DateTime.Now.AddHours(-1);
        // Entries older than one hour are dropped. For example, a file registered at 9:00 is
        // removed by a cleanup run at 10:01.
        var keysToRemove = new System.Collections.Generic.List<string>();
        
        foreach (var kvp in _fileWatchers)
        {
            if (kvp.Value < cutoffTime)
            {
                keysToRemove.Add(kvp.Key);
            }
        }
        
        foreach (var key in keysToRemove)
        {
            _fileWatchers.TryRemove(key, out _);
        }
    }
}
