/*
 * Tests three services on small GtmTree fixtures. AuthorFeatureEmailBuilder groups features by
 * author into an HTML body. MarkdownProcessingService rewrites a feature page into release-notes
 * markdown. ReleaseNotesBuilder.BuildBugFixes picks entries from content/_bugfixes.json by preview
 * level.
 */
using System.IO;
using System.Linq;
using VsGoToMarket.Services;
using Xunit;

namespace VsGoToMarket.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void AuthorEmailCountsFeaturesPerAuthor()
        {
            var tree = new GtmTree();
            // "bob" and "Bob " are expected to merge into one bob entry with 2 features, the empty
            // author to land under Unattributed, and vscontent.md to be left out entirely.
            var features = new[]
            {
                tree.Page("17.14/content/a.md", "Use <b> tags", "Productivity", author: "bob"),
                tree.Page("17.14/content/b.md", "Second", "Productivity", author: "alice"),
                tree.Page("17.14/content/c.md", "Third", "Productivity", author: "Bob "),
                tree.Page("17.14/content/d.md", "Nobody's", "Productivity", author: ""),
                tree.Page("17.14/content/vscontent.md", "VS content", "Productivity", author: "carol"),
            }.Select(p => new Feature(p));

            // The second argument is the label shown in the summary line.
            string body = AuthorFeatureEmailBuilder.BuildBody(features, "17.14 Insiders 2");

            Assert.Contains("summary for 17.14 Insiders 2:", body);
            Assert.Contains(">bob <span style=\"font-size:14px;font-weight:normal\">(2 features)</span></h2>", body);
            // Authors are ordered by feature count, bob's 2 before alice's 1, with Unattributed
            // after them.
            Assert.True(body.IndexOf(">bob <span") < body.IndexOf(">alice <span"));
            Assert.True(body.IndexOf(">alice <span") < body.IndexOf(">Unattributed <span"));
            // Feature titles are HTML-encoded in the body.
            Assert.Contains("<strong>Use &lt;b&gt; tags</strong>", body);
            Assert.DoesNotContain("carol", body);
        }

        [Fact]
        public void FeatureMarkdownBecomesReleaseNotesMarkdown()
        {
            var tree = new GtmTree();
            var index = new Index(tree.Index("17.14/index-17.14-Preview1.yml", new[] { "page.md" }, new string[0]));
            // The source uses CRLF line ends, while the expected output uses LF only.
            string page = tree.Page("17.14/content/page.md", "Page", "Productivity",
                "### How\r\n\r\n![Clip](../media/clip.mp4)\r\n\r\nRun [Format](vscmd://Edit.FormatDocument) {.cmd} from **Tools > Options**.\r\n\r\nPress `Ctrl+K, Ctrl+D` or see [docs](https://learn.microsoft.com/visualstudio/ide).\r\n\r\nUse `Find` or press Ctrl+F in `Search`.");

            string markdown = MarkdownProcessingService.TransformFeatureMarkdown(index, new Feature(page));

            // Headings drop two levels, ../media/clip.mp4 becomes media/17.14/clip.gif, a command
            // link marked {.cmd} becomes bold HTML, a menu path's ">" becomes an arrow, a
            // backticked key chord becomes kbd tags per key, and the docs link loses its host;
            // `Find`, `Search` and bare Ctrl+F stay as written.
            Assert.Equal("##### How\n\n![Clip](media/17.14/clip.gif)\n\nRun <strong>Format</strong> from **Tools → Options**.\n\n"
                + "Press <kbd>Ctrl</kbd>+<kbd>K</kbd>, <kbd>Ctrl</kbd>+<kbd>D</kbd> or see [docs](/visualstudio/ide).\n\nUse `Find` or press Ctrl+F in `Search`.", markdown);
        }

        [Fact]
        public void BugFixesOfALevel()
        {
            var tree = new GtmTree();
            // One has no preview tag, Two is tagged 2 and Three is tagged 3.
            tree.Write("17.14/content/_bugfixes.json", "{ \"issues\": [ { \"title\": \"One\", \"url\": \"u1\" }, { \"title\": \"Two\", \"url\": \"u2\", \"preview\": 2 }, { \"title\": \"Three\", \"url\": \"u3\", \"preview\": 3 } ] }");
            var preview2 = new Index(tree.Index("17.14/index-17.14-Preview2.yml", new string[0], new string[0]));
            // No bug-fix file is written under 17.12, so this index has none to list.
            var noFixes = new Index(tree.Index("17.12/index-17.12-Preview2.yml", new string[0], new string[0]));

            // Level 0 asks for the whole release up to this preview: untagged One and Two are in,
            // Three is above Preview 2 and is left out.
            string release = ReleaseNotesBuilder.BuildBugFixes(preview2, 0);
            // Level 2 keeps only the entries tagged with preview 2, so untagged One is excluded.
            string level2 = ReleaseNotesBuilder.BuildBugFixes(preview2, 2);

            Assert.Contains("- [One](u1)", release);
            Assert.Contains("- [Two](u2)", release);
            Assert.DoesNotContain("Three", release);
            Assert.Equal(new[] { "- [Two](u2)" }, level2.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ")));
            // With no bug-fix data the result is an empty string rather than an empty section.
            Assert.Equal("", ReleaseNotesBuilder.BuildBugFixes(noFixes, 0));
        }
    }
}
