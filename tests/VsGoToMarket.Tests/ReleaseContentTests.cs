/*
 * Tests the writers that turn a GtmTree release into output pages. ContentWriter.WriteReleaseNotes
 * must order groups and subheadings, link media under media/17.14 beside the page and copy those
 * files there. PrepareWhatsNew must copy the index with its pages, thumbnails and media, and for a
 * monthly update keep only pages new since the previous index. IdeReleaseNotesBuilder must wrap
 * each feature in a details block. AssertInOrder checks text for parts appearing in sequence.
 */
using System.IO;
using System.Linq;
using VsGoToMarket.Services;
using Xunit;

namespace VsGoToMarket.Tests
{
    public class ReleaseContentTests
    {
        /// <summary>
        /// Each search starts at the index where the previous part was found, not after it, so
        /// overlapping or repeated parts can match the same spot: parts "a", "a" pass on text "a".
        /// </summary>
        private static void AssertInOrder(string text, params string[] parts)
        {
            int position = 0;
            foreach (string part in parts)
            {
                // IndexOf returns -1 when the part is absent or only occurs earlier, which fails
                // the assert with the part named.
                position = text.IndexOf(part, position);
                Assert.True(position >= 0, $"'{part}' is missing or out of order");
            }
        }

        [Fact]
        public void ReleaseNotesFollowTheConfigWithTheirMediaBeside()
        {
            string page = new ContentWriter().WriteReleaseNotes(new GtmTree().Release());
            string text = File.ReadAllText(page);
            string media = Path.Combine(Path.GetDirectoryName(page), "media", "17.14");

            // Group headings run 0, Debugging, Productivity, zzz, each group's subheadings follow
            // it, Editor before Search, and the bug-fix section comes after every group.
            AssertInOrder(text, "### 0", "### Debugging", "#### Breakpoints", "### Productivity", "#### Editor", "#### Search", "### zzz", "Top user-reported bug fixes");
            // Media links are rewritten to media/17.14/ relative to the notes page, and the files
            // are expected to be copied to that same folder, as the checks below confirm.
            Assert.Contains("![Shot](media/17.14/shot.png)", text);
            Assert.Contains("![Clip](media/17.14/clip.gif)", text);
            Assert.Contains("📣 *See [feature ticket](https://devcom.example/1) to share your feedback", text);
            Assert.Contains("📣 *Take [this survey](https://survey.example/2)", text);
            // Bug fixes are listed in order, then referenced as a reference-style link whose
            // definition starts its own line.
            AssertInOrder(text, "- [Crash on start](https://bugs.example/1)", "- [Slow load](https://bugs.example/2)", "[bug fixes][bugfixes]", "\n[bugfixes]: https://");
            Assert.True(File.Exists(Path.Combine(media, "shot.png")));
            Assert.True(File.Exists(Path.Combine(media, "clip.gif")));
        }

        [Fact]
        public void WhatsNewFolderKeepsTheSourceLayout()
        {
            string folder = new ContentWriter().PrepareWhatsNew(new GtmTree().Release());
            // Pages are copied into a content subfolder, keeping the source layout.
            string[] pages = Directory.GetFiles(Path.Combine(folder, "content"));

            Assert.True(File.Exists(Path.Combine(folder, "index-17.14-Preview2.yml")));
            // Names are sorted because Directory.GetFiles gives no guaranteed order.
            Assert.Equal(new[] { "breakpoints.md", "devcom.md", "editor.md", "search.md", "vscontent.md" }, pages.Select(Path.GetFileName).OrderBy(n => n));
            // Each copied page is reread as a Feature, so its thumbnail and media paths resolve
            // against the copy and prove the relative links still work in the new folder.
            Assert.All(pages.Select(p => new Feature(p)), f =>
            {
                Assert.True(f.GetThumbnail().Exists);
                Assert.All(f.GetMediaFiles(), m => Assert.True(File.Exists(m), m));
            });
        }

        [Fact]
        public void WhatsNewOfAMonthlyUpdateHoldsOnlyThatMonthsFeatures()
        {
            var tree = new GtmTree();
            foreach (string name in new[] { "a", "b", "c", "devcom" })
            {
                tree.Page($"17.14/content/{name}.md", name, "Productivity");
            }

            tree.Index("17.14/index-17.14-GA.yml", new[] { "a.md" }, new string[0]);
            tree.Index("17.14/index-17.14-GA-February.yml", new[] { "a.md", "b.md", "devcom.md" }, new string[0]);
            string march = tree.Index("17.14/index-17.14-GA-March.yml", new[] { "a.md", "b.md", "c.md", "devcom.md" }, new string[0]);

            string folder = new ContentWriter().PrepareWhatsNew(new Index(march));

            // February already had a and b, so March adds only c; devcom.md was also in February
            // yet is still expected in the monthly folder.
            Assert.Equal(new[] { "c.md", "devcom.md" }, Directory.GetFiles(Path.Combine(folder, "content")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void IdeReleaseNotesHoldEachFeatureInDetails()
        {
            string page = IdeReleaseNotesBuilder.Write(new GtmTree().Release());
            string text = File.ReadAllText(page);
            string media = Path.Combine(Path.GetDirectoryName(page), "media");

            // Front matter with version and release date comes before the update heading, which is
            // followed by the groups in order.
            AssertInOrder(text, "version: 17.14", "release-date: 2025-05-13", "## Update 17.14.2 Preview", "### 0", "### Debugging", "### Productivity", "### zzz");
            // Within a feature block: summary with a title taken from the description, the italic
            // description, media linked straight under media/ without the version folder used by
            // the other notes, the feedback link, the preview-feature note, then the closing tag.
            AssertInOrder(text, "<summary><strong title=\"About Editor.\">Editor</strong></summary>", "*About Editor.*", "![Shot](media/shot.png)",
                "📣 *See [feature ticket](https://devcom.example/1)", "> This feature must be enabled under **Tools → Manage Preview Features**", "</details>");
            // The preview-features note must appear on exactly one line of the whole page.
            Assert.Single(text.Split('\n'), l => l.Contains("Manage Preview Features"));
            Assert.Contains("![Clip](media/clip.gif)", text);
            // The media folder must hold exactly the two referenced files and nothing else.
            Assert.Equal(new[] { "clip.gif", "shot.png" }, Directory.GetFiles(media).Select(Path.GetFileName).OrderBy(n => n));

            // Without vscontent.md, devcom.md still stands only in its own last group.
            var tree = new GtmTree();
            tree.Page("17.14/content/devcom.md", "Developer Community", "Productivity");
            // An index listing only devcom.md checks that its page is still placed in the last
            // group.
            string devcomOnly = File.ReadAllText(IdeReleaseNotesBuilder.Write(new Index(tree.Index("17.14/index-17.14-Preview1.yml", new[] { "devcom.md" }, new[] { "devcom.md" }))));
            AssertInOrder(devcomOnly, "### zzz", "Developer Community</strong>");
            // The page title must appear once, so devcom.md is not written a second time
            // elsewhere.
            Assert.Single(devcomOnly.Split('\n'), l => l.Contains("Developer Community</strong>"));
        }
    }
}
