/*
 * Tests that Index, built over a temporary tree of YAML index files and feature pages written by
 * GtmTree, reads its version, moniker, level and preview label from the file name and lists its
 * What's New files in YAML order. It also traces each feature back to the earliest preview that
 * held it. PreviousIndex is checked stepping back from monthly updates and from GA to the last
 * preview. ValidatedIndex is checked for its duplicate-id, last-file, dropped-page and
 * unreferenced-page errors.
 */
using System.IO;
using System.Linq;
using VsGoToMarket.Validation;
using Xunit;

namespace VsGoToMarket.Tests
{
    public class IndexTests
    {
        [Fact]
        public void PreviewIndexFindsItsPagesAndWhereEachFirstCameIn()
        {
            var tree = new GtmTree();
            tree.Index("17.14/index-17.14-Preview1.yml", new[] { "old.md", "gap.md" }, new string[0]);
            tree.Index("17.14/index-17.14-Preview2.yml", new[] { "old.md", "mid.md" }, new string[0]);
            // absent.md is listed but never given a page, so the expected What's New list below
            // leaves it out.
            string path = tree.Index("17.14/index-17.14-Preview3.yml", new[] { "old.md", "mid.md", "gap.md", "new.md", "absent.md" }, new string[0]);
            foreach (string name in new[] { "old", "mid", "gap", "new" })
            {
                tree.Page($"17.14/content/{name}.md", name, "Productivity");
            }

            var index = new Index(path);

            Assert.Equal(new System.Version(17, 14), index.Version);
            // Level is the number after the moniker in the file name, here 3 from "Preview3".
            Assert.Equal(("Preview", 3, true, "Preview"), (index.Moniker, index.Level, index.IsPreview, index.PreviewLabel));
            Assert.Equal("May 13, 2025", index.ReleaseDate);
            // The expected list keeps the YAML order of Preview 3, not page creation order or
            // alphabetical order; old.md sits in every index and gets level 1, mid.md first
            // appears in Preview 2 and gets 2, and new.md only in Preview 3 and gets 3.
            Assert.Equal(new[] { "old.md", "mid.md", "gap.md", "new.md" }, index.WhatsNew.Select(f => Path.GetFileName(f.FileName)));
            // A feature left out of Preview 2 counts as new again in Preview 3.
            Assert.Equal(new[] { 1, 2, 3, 3 }, index.WhatsNew.Select(f => index.FeatureFirstIntroducedIn(f).Level));

            // A config passed in serves a file with no .gtmconfig above it.
            string outside = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gtm-tests", System.Guid.NewGuid().ToString("N"))).FullName;
            // The temp folder is empty and the index file itself is never written there, so
            // nothing near it can supply configuration; the level must still come out as 3 from
            // the file name alone.
            Assert.Equal(3, new Index(Path.Combine(outside, "index-17.14-Preview3.yml"), index.Config).Level);
        }

        [Fact]
        public void PreviousIndexOfAMonthOrOfTheRelease()
        {
            var tree = new GtmTree();
            tree.Index("17.14/index-17.14-Preview1.yml", new string[0], new string[0]);
            tree.Index("17.14/index-17.14-Preview2.yml", new string[0], new string[0]);
            string ga = tree.Index("17.14/index-17.14-GA.yml", new string[0], new string[0]);
            tree.Index("17.14/index-17.14-GA-February.yml", new string[0], new string[0]);
            string march = tree.Index("17.14/index-17.14-GA-March.yml", new string[0], new string[0]);
            string may = tree.Index("17.14/index-17.14-GA-May.yml", new string[0], new string[0]);

            // A GA file with a month suffix counts as a monthly update.
            Assert.True(new Index(march).IsMonthlyUpdate);
            // March steps back to February, which exists as the month directly before it.
            Assert.Equal("index-17.14-GA-February.yml", new Index(march).PreviousIndex.FileName);
            // May gets GA rather than March even though March exists, so the expectation is that
            // only the directly preceding month counts and GA is the fallback.
            Assert.Equal("index-17.14-GA.yml", new Index(may).PreviousIndex.FileName);
            // GA steps back to the highest preview present, Preview 2, not Preview 1.
            Assert.Equal("index-17.14-Preview2.yml", new Index(ga).PreviousIndex.FileName);
        }

        [Fact]
        public void IndexValidatorFindsTheIndexErrors()
        {
            var tree = new GtmTree();
            tree.Image("17.14/media/thumb.png");
            tree.Index("17.14/index-17.14-Preview1.yml", new[] { "kept.md", "dropped.md" }, new string[0]);
            // devcom.md is listed first rather than last, which triggers the last-file rule.
            string path = tree.Index("17.14/index-17.14-Preview2.yml", new[] { "devcom.md", "kept.md", "one.md", "two.md" }, new string[0]);
            foreach (string name in new[] { "devcom", "kept", "dropped", "stray" })
            {
                tree.Page($"17.14/content/{name}.md", name, "Productivity");
            }

            // Both pages share the id "same", so one error is expected per file rather than one
            // for the pair.
            tree.Page("17.14/content/one.md", "One", "Productivity", id: "same");
            tree.Page("17.14/content/two.md", "Two", "Productivity", id: "same");

            // Only the message text is compared, so the wording below must match exactly.
            var errors = new Index(path).ValidatedIndex().Select(e => e.Text).ToList();

            Assert.Contains("Duplicate feature id 'same' in 'one.md'", errors);
            Assert.Contains("Duplicate feature id 'same' in 'two.md'", errors);
            Assert.Contains("The last file in What's New must always be 'devcom.md'", errors);
            // dropped.md was in Preview 1 and still has a page but is left out of Preview 2, so it
            // is reported as missing; kept.md is in both and must not be.
            Assert.Contains("File 'dropped.md' is missing from What's New (\"files:\") in the YML file", errors);
            // stray.md has a page but appears in no index at all.
            Assert.Contains("File 'stray.md' is not referenced in the YML file", errors);
            Assert.DoesNotContain("File 'kept.md' is missing from What's New (\"files:\") in the YML file", errors);
        }
    }
}
