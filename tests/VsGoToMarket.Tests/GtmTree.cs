using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

// The tests share the temp folders of ContentFileHelpers and the static caches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VsGoToMarket.Tests
{
    /// <summary>
    /// A small GTM folder tree in a new temp folder: a .gtmconfig with two areas at its top and the
    /// version folders below it.
    /// </summary>
    internal class GtmTree
    {
        public const string YamlFormat = @"^index-(?<version>\d+\.\d+)-(?<moniker>[A-Za-z]+)(?<level>\d*)(-(?<month>[A-Za-z]+))?";

        public GtmTree()
        {
            Root = Path.Combine(Path.GetTempPath(), "gtm-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "whatsnew.gtmconfig"),
                $"{{ \"baseDir\": \"./\", \"yamlFormat\": \"{YamlFormat.Replace(@"\", @"\\")}\", \"areas\": [ \"Debugging\", \"Productivity\" ] }}");
        }

        public string Root { get; }

        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Image(string relativePath, int width = 500, int height = 281)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }

            return path;
        }

        /// <summary>
        /// An index listing the given pages under "files:" and "releasenotes:".
        /// </summary>
        public string Index(string relativePath, string[] files, string[] releaseNotes)
        {
            return Write(relativePath, $"releasedate: May 13, 2025\nfiles:\n{string.Concat(files.Select(f => $"- {f}\n"))}releasenotes:\n{string.Concat(releaseNotes.Select(f => $"- {f}\n"))}");
        }

        /// <summary>
        /// A feature page with a valid header; extra header lines and the body are the caller's.
        /// </summary>
        public string Page(string relativePath, string title, string area, string body = "Some text.", string extraHeaders = "", string author = "alice", string id = null)
        {
            id = id ?? "f" + Path.GetFileNameWithoutExtension(relativePath);
            return Write(relativePath,
                $"---\ntitle: {title}\ndescription: About {title}.\nfeatureId: {id}\nauthor: {author}\narea: {area}\nthumbnailImage: ../media/thumb.png\n{extraHeaders}---\n\n{body}\n");
        }

        /// <summary>
        /// A Preview 2 index whose sections list vscontent.md, three pages of both areas (with an
        /// image, a video beside its GIF, feedback links and a feature flag) and devcom.md; and two
        /// bug fixes.
        /// </summary>
        public Index Release()
        {
            Image("17.14/media/thumb.png");
            Image("17.14/media/shot.png", 10, 10);
            Write("17.14/media/clip.mp4", "mp4");
            Write("17.14/media/clip.gif", "gif");
            Page("17.14/content/vscontent.md", "VS content", "Productivity");
            Page("17.14/content/editor.md", "Editor", "Productivity", "![Shot](../media/shot.png)", "devComUrl: https://devcom.example/1\nfeatureFlagName: EditorFlag\n");
            Page("17.14/content/breakpoints.md", "Breakpoints", "Debugging", "![Clip](../media/clip.mp4)", "surveyUrl: https://survey.example/2\n");
            Page("17.14/content/search.md", "Search", "Productivity");
            Page("17.14/content/devcom.md", "Developer Community", "Productivity");
            Write("17.14/content/_bugfixes.json", "{ \"issues\": [ { \"title\": \"Crash on start.\", \"url\": \"https://bugs.example/1\", \"preview\": 1 }, { \"title\": \"Slow load\", \"url\": \"https://bugs.example/2\", \"preview\": 2 } ] }");
            string[] pages = { "vscontent.md", "editor.md", "breakpoints.md", "search.md", "devcom.md" };
            return new Index(Index("17.14/index-17.14-Preview2.yml", pages, pages));
        }
    }
}
