/*
 * Composes an HTML email to the team listing a release's new features and opens it as an unsent
 * draft. The exported extender gives file nodes one shared PrepareEmailCommand, which is enabled
 * for a single .yml file in a GTM directory. Exec builds an Index from that file and calls
 * CreateEmail. CreateEmail builds the body itself, grouping features by area in the order the
 * config lists them. It then saves the message through an SmtpClient pickup folder and patches the
 * .eml before launching it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;

namespace VsGoToMarket
{
    [Export(typeof(INodeExtender))]
    public class PrepareEmailCommandProvider : INodeExtender
    {
        private readonly IWorkspaceCommandHandler _handler = new PrepareEmailCommand();

        public IChildrenSource ProvideChildren(WorkspaceVisualNodeBase parentNode) => null;

        public IWorkspaceCommandHandler ProvideCommandHandler(WorkspaceVisualNodeBase parentNode)
        {
            if (!(parentNode is IFileNode))
            {
                return null;
            }

            return _handler;
        }
    }

    public class PrepareEmailCommand : IWorkspaceCommandHandler
    {
        public bool IgnoreOnMultiselect { get; } = true;
        public int Priority => 100;

        public int Exec(List<WorkspaceVisualNodeBase> selection, Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Exec));

            if (!IsSupportedCommand(pguidCmdGroup, nCmdID))
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            } 

            var  index = new Index((selection.FirstOrDefault() as IFileNode).FullPath);

            CreateEmail(index);

            return VSConstants.S_OK;
        }

        public bool QueryStatus(List<WorkspaceVisualNodeBase> selection,
            Guid pguidCmdGroup,
            uint nCmdID,
            ref uint cmdf,
            ref string customTitle)
        {
            if (selection.Count != 1 || selection[0] is IFolderNode)
            {
                return false;
            }
 
            if (IsSupportedCommand(pguidCmdGroup, nCmdID) &&
                selection[0] is IFileNode f &&
                f.FileName.EndsWith(".yml") &&
                Helpers.IsFileInGtmDirectory(f.FullPath))
            {
                cmdf = 3;
                return true;
            }
            return selection[0].Parent.QueryStatus(pguidCmdGroup, nCmdID, ref cmdf, ref customTitle);
        }

        /// <summary>
        /// Uses the same pickup-and-rewrite steps as the author email command, but in its own temp
        /// folder. It also loads the Config for the index path so the areas can be ordered.
        /// </summary>
        private void CreateEmail(Index index)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "VS GTM email temp");
            Helpers.RecreateDirectory(tempDir);

            var config = Config.Load(index.FullPath);
            // A monthly update overrides the Insiders suffix, just as in the author email.
            var version = index.Version + (index.IsPreview ? $" Insiders {index.Level}" : "");

            if (index.IsMonthlyUpdate)
            {
                version = $"{index.Version} {index.Month:MMMM} Update";
            }

            var from = "from@email.com";
            var to = "release-team@mail.example";

            using var message = new MailMessage(from, to);
            message.Subject = "Features in " + version;
            message.IsBodyHtml = true;

            var emailBody = new StringBuilder();
            emailBody.AppendLine("Hi team,<br /><br />");
            emailBody.AppendLine("This is a list of new features added to " + version + ":<br />");

            // Features from both lists are merged, files ending in vscontent.md are skipped
            // regardless of case, and groups are sorted by the area's position in config.Areas. An
            // area missing from that list gets IndexOf -1 and so comes before every listed one.
            // For example, with Areas ["Editor","Debugging"], groups Debugging, Editor and Git
            // come out as Git, Editor, Debugging.
            foreach (var group in index.ReleaseNotes.Union(index.WhatsNew)
                                       .Where(f => !f.FileName.EndsWith("vscontent.md", StringComparison.OrdinalIgnoreCase))
                                       .GroupBy(d => d.Area)
                                       .OrderBy(g => config.Areas.IndexOf(g.Key)))
            {
                // Each group gives an h3 heading, followed by a bold title and a description line
                // for each feature, with a blank line after each feature.
                emailBody.AppendLine("<h3>" + group.Key + "</h3>");

                foreach (Feature feature in group)
                {
                    emailBody.AppendLine("<strong>" + feature.Title + "</strong><br />");
                    emailBody.AppendLine(feature.Description + "<br />");

                    emailBody.AppendLine("<br />");
                }
            }

            // Preview builds link to the Insiders release notes page; all other builds link to the
            // general release notes page.
            var link = index.IsPreview ?
                "https://learn.microsoft.com/visualstudio/releases/vs18/release-notes-insiders" :
                "https://learn.microsoft.com/visualstudio/releases/vs18/release-notes";

            emailBody.AppendLine("See all the features with full description in the <a href=\"" + link + "\">release notes</a>");
            emailBody.AppendLine("<br /><br />");

            emailBody.AppendLine("Thanks,<br />");
            emailBody.AppendLine("The VS GTM Team");

            message.Body = emailBody.ToString();

            // With a pickup directory, Send only writes an .eml file into tempDir, and nothing
            // leaves the machine.
            using var client = new SmtpClient();

            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = tempDir;
            client.Send(message);


            // When no .eml file is present, nothing is opened and the command ends quietly.
            var emlFile = Directory.GetFiles(tempDir, "*.eml").FirstOrDefault();
            if (emlFile != null)
            {
                var content = File.ReadAllText(emlFile);
                // Replacing the "From: " header with "X-Unsent: 1" makes mail clients that honour
                // that header open the file as a draft ready to send.
                content = Regex.Replace(content, @"From: .*?\r\n", "X-Unsent: 1\r\n");

                using (FileStream stream = File.Open(emlFile, FileMode.Create))
                using (var writer = new BinaryWriter(stream))
                {
                    // The file is truncated and rewritten as raw UTF-8 bytes, with no length
                    // prefix added.
                    writer.Write(Encoding.UTF8.GetBytes(content));
                }

                Process.Start(emlFile);
            }
        }

        private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.CreateEmail;
        }
    }
}
