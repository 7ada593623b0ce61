/*
 * Builds a draft email announcing the features of a release and opens it in the registered mail
 * application. The exported extender gives file nodes one shared PrepareAuthorEmailCommand, which
 * is enabled for a single .yml file in a GTM directory. Exec builds an Index from that file and
 * passes it to CreateEmail. CreateEmail writes the message into a temporary pickup folder through
 * SmtpClient, rewrites the resulting .eml so it opens as unsent, and launches it.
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
    public class PrepareAuthorEmailCommandProvider : INodeExtender
    {
        private readonly IWorkspaceCommandHandler _handler = new PrepareAuthorEmailCommand();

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

    public class PrepareAuthorEmailCommand : IWorkspaceCommandHandler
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

            // The email file is written and launched before S_OK is returned.
            CreateEmail(new Index((selection.FirstOrDefault() as IFileNode).FullPath));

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
        /// Works in a fixed temp subfolder that is recreated on each call. Its name differs from
        /// the folder PrepareEmailCommand uses, so the two commands never share a pickup folder.
        /// </summary>
        private static void CreateEmail(Index index)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "VS GTM author email temp");
            Helpers.RecreateDirectory(tempDir);

            // Example: Version "17.9" in preview at Level 2 gives "17.9 Insiders 2". A monthly
            // update replaces that with a label such as "17.9 March Update", dropping the Insiders
            // suffix.
            var version = index.Version + (index.IsPreview ? $" Insiders {index.Level}" : "");

            if (index.IsMonthlyUpdate)
            {
                version = $"{index.Version} {index.Month:MMMM} Update";
            }

            // Union keeps release-note features first and drops repeats from WhatsNew, using the
            // Feature type's equality.
            var whatsnew = index.ReleaseNotes
                .Union(index.WhatsNew);
            var from = "from@email.com";
            var to = "release-team@mail.example";

            using var message = new MailMessage(from, to);
            message.Subject = "Feature contributions in " + version;
            message.IsBodyHtml = true;
            message.Body = AuthorFeatureEmailBuilder.BuildBody(whatsnew, version);

            // A pickup-directory client sends nothing over the network; Send writes the message as
            // an .eml file into tempDir.
            using var client = new SmtpClient
            {
                DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                PickupDirectoryLocation = tempDir
            };

            client.Send(message);

            // If no .eml file is found, the method returns without opening anything.
            var emlFile = Directory.GetFiles(tempDir, "*.eml").FirstOrDefault();

            if (emlFile == null)
            {
                return;
            }

            var content = File.ReadAllText(emlFile);
            // Each "From: " header up to its line end becomes "X-Unsent: 1", which mail clients
            // that honour it read as a draft still to be sent.
            content = Regex.Replace(content, @"From: .*?\r\n", "X-Unsent: 1\r\n");

            // FileMode.Create truncates the file, and BinaryWriter.Write(byte[]) writes the raw
            // UTF-8 bytes with no length prefix or byte-order mark.
            using (FileStream stream = File.Open(emlFile, FileMode.Create))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.UTF8.GetBytes(content));
            }

            // Starting a process on the file path lets the shell open it in the application
            // registered for .eml files.
            Process.Start(emlFile);
        }

        private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.CreateAuthorEmail;
        }
    }
}
