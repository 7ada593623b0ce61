using System.Text;
using System.Windows;

namespace VsGoToMarket
{
    /// <summary>
    /// Puts formatted HTML and its markdown twin on the clipboard in one data object, so mail and
    /// document editors paste formatted lists and text editors paste markdown.
    /// </summary>
    internal static class ClipboardHelper
    {
        // The offsets are padded to a fixed width, so the header's length doesn't depend on them.
        private const string _header = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
        private const string _htmlStart = "<html><body>\r\n<!--StartFragment-->";
        private const string _htmlEnd = "<!--EndFragment-->\r\n</body></html>";

        public static void CopyToClipboard(string html, string markdown)
        {
            var dataObject = new DataObject();
            dataObject.SetData(DataFormats.Html, ToClipboardHtml(html));
            dataObject.SetData(DataFormats.Text, markdown);
            Clipboard.SetDataObject(dataObject, copy: true);
        }

        /// <summary>
        /// Wraps the fragment in the clipboard's HTML format, whose offsets count UTF-8 bytes.
        /// </summary>
        private static string ToClipboardHtml(string html)
        {
            int startHtml = string.Format(_header, 0, 0, 0, 0).Length;
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(_htmlStart);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(html);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(_htmlEnd);

            return string.Format(_header, startHtml, endHtml, startFragment, endFragment) + _htmlStart + html + _htmlEnd;
        }
    }
}
