/*
 * Lists the kinds of cached data, one value per category.
 */
namespace VsGoToMarket
{
    internal enum CacheType
    {
        FileContent,
        DirectoryListing,
        Configuration,
        FeatureFlags,
        ImageDimensions,
        ValidationResults
    }
}
