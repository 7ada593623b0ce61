using System.Collections.Generic;
using System.Linq;

namespace VsGoToMarket.Services;

static class FeatureGroupingService
{
    /// <summary>
    /// Groups are ordered by the area's position in config; an area missing from config gets index
    /// -1 and sorts first.
    /// </summary>
    public static IEnumerable<IGrouping<string, Feature>> GroupAndSortFeatures(IEnumerable<Feature> features, Config config)
    {
        // Exclude vscontent.md and devcom.md from normal grouping
        IEnumerable<Feature> filtered = features;
        // devcom.md and vscontent.md are pulled out of normal grouping whenever either exists, so
        // each appears once, in its own group below.
        if (features.Any(f => f.FileName.Contains("vscontent.md") || f.FileName.Contains("devcom.md")))
        {
            filtered = features.Where(f => !f.FileName.Contains("devcom.md") && !f.FileName.Contains("vscontent.md"));
        }

        var grouped = filtered.GroupBy(f => f.Area)
                             .OrderBy(g => config.Areas.IndexOf(g.Key))
                             .ToList();

        // Add vscontent.md first (area "0")
        Feature vsContent = features.FirstOrDefault(f => f.FileName.EndsWith("vscontent.md"));
        if (vsContent != null)
        {
            grouped.Insert(0, new Grouping<string, Feature>("0", new[] { vsContent }));
        }

        // Add devcom.md last (area "zzz")
        Feature devCom = features.FirstOrDefault(f => f.FileName.EndsWith("devcom.md"));
        if (devCom != null)
        {
            grouped.Add(new Grouping<string, Feature>("zzz", new[] { devCom }));
        }

        return grouped;
    }

    /// <summary>
    /// For monthly updates only features first introduced in this level and month are kept; other
    /// updates keep all. vscontent.md and devcom.md are always kept.
    /// </summary>
    public static IEnumerable<Feature> GetLatestFeatures(Index index)
    {
        return index.WhatsNew
            .Select(f => new { f, firstIntroduced = index.FeatureFirstIntroducedIn(f) })
            .Where(c => (c.firstIntroduced.Level == index.Level && index.IsMonthlyUpdate && c.firstIntroduced.Month == index.Month)
                        || !index.IsMonthlyUpdate || c.f.FileName.Contains("vscontent.md")     // include all for non-monthly updates, always include vscontent.md
                        || c.f.FileName.Contains("devcom.md"))                                  // always include devcom.md
            .Select(c => c.f);
    }
}
