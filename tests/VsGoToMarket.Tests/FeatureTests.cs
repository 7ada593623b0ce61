/*
 * Checks feature validation and config lookup against small GTM trees that GtmTree writes into
 * fresh temp folders. Each test builds its own tree and then reads pages through Feature,
 * FeatureValidator or Config.Load. Error texts are compared word for word, so a changed message
 * must be changed here too.
 */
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

            // Both files the page points at, the thumbnail and the 10x10 shot, are on disk, and
            // the index lists the page.
            Assert.Empty(new Feature(page).GetErrors().Select(e => e.Text));
        }

        [Fact]
        public void BrokenPagesGiveErrorsAtTheirOffsets()
        {
            var tree = new GtmTree();
            tree.Image("17.14/media/thumb.png");
            tree.Index("17.14/index-17.14-Preview1.yml", new[] { "broken.md", "unknown.md" }, new string[0]);
            // Write is used instead of Page because the second colon in "Broken: header" breaks
            // the YAML. That gives the header error at offset 0, and no 'title' error.
            string broken = tree.Write("17.14/content/broken.md", "---\ntitle: Broken: header\n---\n\n## Big heading\n\n![Gone](../media/gone.png)\n");
            // The bare "featureFlagName:" gives an empty string rather than null. "Gardening" is
            // not one of the config's two areas.
            string unknown = tree.Page("17.14/content/unknown.md", "Unknown area", "Gardening", extraHeaders: "featureFlagName:\n");

            var brokenErrors = new Feature(broken).GetErrors().Cast<Error>().Select(e => (e.Text, e.Position)).ToList();
            string text = File.ReadAllText(broken);
            Assert.Contains(("Could not parse headers. They must be in valid YAML format. Make sure there is a space after each colon", 0), brokenErrors);
            Assert.Contains(("Only level 3 headers are allowed", text.IndexOf("## Big")), brokenErrors);
            Assert.Contains(("Image '../media/gone.png' could not be found on disk", text.IndexOf("../media/gone.png")), brokenErrors);
            Assert.DoesNotContain(brokenErrors, e => e.Text.StartsWith("'title'"));

            var unknownErrors = new Feature(unknown).GetErrors().Select(e => e.Text).ToList();
            // Assert.Equal on the list demands exactly these two errors, in this order.
            Assert.Equal(new[] { "'area' must be set to one of the valid values", "'featureFlagName' must have a value or be removed" }, unknownErrors);
        }

        [Fact]
        public void FeatureValidatorTellsTheTaggersOfTheErrors()
        {
            var tree = new GtmTree();
            tree.Index("17.14/index-17.14-Preview1.yml", new[] { "page.md" }, new string[0]);
            // No thumbnail image is written, so the missing thumbnail is the only error.
            string page = tree.Page("17.14/content/page.md", "No thumbnail", "Productivity");
            var told = new List<Error>();
            void OnValidated(object sender, IEnumerable<Error> errors) => told.AddRange(errors);

            FeatureValidator.Validated += OnValidated;
            IEnumerable<Error> returned = FeatureValidator.Validate(new Feature(page));
            FeatureValidator.Validated -= OnValidated;

            Assert.Equal(new[] { "Thumbnail image could not be found on disk (../media/thumb.png)" }, told.Select(e => e.Text));
            // The event receives the same errors that Validate returns, and each error names the
            // page's path as its document.
            Assert.Equal(returned, told);
            Assert.All(told, e => Assert.Equal(page, e.Document));
        }

        [Fact]
        public void ConfigIsTheNearestAboveAFileOrNull()
        {
            var tree = new GtmTree();
            string page = tree.Page("17.14/content/page.md", "Page", "Productivity");
            // This is a fresh folder with no .gtmconfig in it, so Load finds no config above its
            // page and gives null.
            string outside = Path.Combine(Path.GetTempPath(), "gtm-tests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outside);

            Config config = Config.Load(page);

            Assert.Equal(new[] { "Debugging", "Productivity" }, config.Areas);
            Assert.Equal(GtmTree.YamlFormat, config.YamlFormat);
            // Given the .gtmconfig itself, Load reads it directly instead of searching upward.
            Assert.Equal("./", Config.Load(Path.Combine(tree.Root, "whatsnew.gtmconfig")).BaseDir);
            Assert.Null(Config.Load(Path.Combine(outside, "page.md")));
        }
    }
}
