/*
 * Two workspace command handlers act on one selected .yml file that Helpers.IsFileInGtmDirectory
 * accepts. Each handler wraps the file's full path in an Index and turns it into release notes,
 * then opens the returned path in the editor without waiting. The first handler uses
 * ContentWriter.WriteReleaseNotes and the second uses Services.IdeReleaseNotesBuilder.Write. The
 * MEF-exported node extender attaches the second handler to file nodes. Both handlers share the
 * same QueryStatus rules and differ only in the command id they accept and the builder they call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Community.VisualStudio.Toolkit;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;
using Newtonsoft.Json;

namespace VsGoToMarket
{
    public class GenerateReleaseNotesCommand : IWorkspaceCommandHandler
    {
        public bool IgnoreOnMultiselect { get; } = true;
        public int Priority => 100;

        /// <summary>
        /// Runs on the UI thread. For any other command group or id it returns
        /// OLECMDERR_E_NOTSUPPORTED; otherwise it returns S_OK once opening the document has been
        /// started.
        /// </summary>
        public int Exec(List<WorkspaceVisualNodeBase> selection, Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Exec));

            if (!IsSupportedCommand(pguidCmdGroup, nCmdID))
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            } 
            // QueryStatus itself enables this command only when exactly one .yml file node is
            // selected.
            var index = new Index((selection.FirstOrDefault() as IFileNode).FullPath);
            var writer = new ContentWriter();

            var path = writer.WriteReleaseNotes(index);
            // FireAndForget starts the asynchronous open without awaiting it, so Exec stays
            // synchronous and returns before the document appears.
            VS.Documents.OpenAsync(path).FireAndForget();

            return VSConstants.S_OK;
        }

        public bool QueryStatus(List<WorkspaceVisualNodeBase> selection,
            Guid pguidCmdGroup,
            uint nCmdID,
            ref uint cmdf,
            ref string customTitle)
        {
            // Multi-selections and folders are rejected outright; returning false leaves the
            // command unhandled here.
            if (selection.Count != 1 || selection[0] is IFolderNode)
            {
                return false;
            }
 
            // The extension test is case-sensitive, so "notes.yml" qualifies but "notes.YML" does
            // not.
            if (IsSupportedCommand(pguidCmdGroup, nCmdID) &&
                selection[0] is IFileNode f &&
                f.FileName.EndsWith(".yml") &&
                Helpers.IsFileInGtmDirectory(f.FullPath))
            {
                // 3 is OLECMDF_SUPPORTED (1) plus OLECMDF_ENABLED (2), so the command is shown and
                // clickable.
                cmdf = 3;
                return true;
            }
            // Other files, or another command id, are passed up to the parent node, which decides
            // the state.
            return selection[0].Parent.QueryStatus(pguidCmdGroup, nCmdID, ref cmdf, ref customTitle);
        }


        private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.GenerateReleaseNotes;
        }
    }

    [Export(typeof(INodeExtender))]
    public class GenerateReleaseNotesIdeCommandProvider : INodeExtender
    {
        /// <summary>
        /// One handler instance serves every file node; it holds no per-node state.
        /// </summary>
        private readonly IWorkspaceCommandHandler _handler = new GenerateReleaseNotesIdeCommand();

        public IChildrenSource ProvideChildren(WorkspaceVisualNodeBase parentNode) => null;

        public IWorkspaceCommandHandler ProvideCommandHandler(WorkspaceVisualNodeBase parentNode)
        {
            // Nodes that are not files get no handler from this extender.
            if (!(parentNode is IFileNode))
            {
                return null;
            }

            return _handler;
        }
    }

    public class GenerateReleaseNotesIdeCommand : IWorkspaceCommandHandler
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

            // This handler calls a service instead of creating a ContentWriter, and opens its
            // return value as a document path.
            var markdown = Services.IdeReleaseNotesBuilder.Write(index);
            VS.Documents.OpenAsync(markdown).FireAndForget();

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

        private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.GenerateReleaseNotesIde;
        }
    }
}
