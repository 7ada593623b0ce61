using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VsGoToMarket.Tests
{
    public class FeatureTests
    {
        [Fact]
        public void GoodPageHasNoErrors()
        {
            var tree = new GtmTree();
            tree.Image("17.14/media/thumb.png");
            tree.Image("17.14/media/shot.png", 10, 10);
            tree.Index("17.14/index-17.14-Preview1.yml", new[] { "good.md" }, new[] { "good.md" });
            string page = tree.Page("17.14/content/good.md", "Good feature", "Productivity", "### Try it\n\n![A shot](../media/shot.png)\n\nSee [docs](https://learn.microsoft.com/visualstudio).");

            var feature = new Feature(page);

            Assert.Empty(feature.GetErrors().Select(e => e.Text));
            Assert.Equal("Good feature", feature.Title);
            Assert.Null(feature.FeatureFlagName);
        }
    }
}
