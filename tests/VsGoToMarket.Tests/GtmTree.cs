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
        public const string YamlFormat = @"^index-(?<version>\d+\.\d+)-(?<moniker>[A-Za-z]+?)(?<level>\d*)(-(?<month>[A-Za-z]+))?$";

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
        public string Index(string relativePath, string[] files, string[] releaseNotes, string releaseDate = "May 13, 2025")
        {
            return Write(relativePath, $"releasedate: {releaseDate}\nfiles:\n{string.Concat(files.Select(f => $"- {f}\n"))}releasenotes:\n{string.Concat(releaseNotes.Select(f => $"- {f}\n"))}");
        }

        /// <summary>
        /// A feature page with a valid header; extra header lines and the body are the caller's.
        /// </summary>
        public string Page(string relativePath, string title, string area, string body = "Some text.", string extraHeaders = "", string author = "alice")
        {
            string id = Path.GetFileNameWithoutExtension(relativePath).Replace("_", "");
            return Write(relativePath,
                $"---\ntitle: {title}\ndescription: About {title}.\nfeatureId: f{id}\nauthor: {author}\narea: {area}\nthumbnailImage: ../media/thumb.png\n{extraHeaders}---\n\n{body}\n");
        }
    }
}
