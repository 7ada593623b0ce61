/*
 * Runs ContentWriter.PrepareWhatsNew on one selected .yml file in a GTM directory and shows the
 * path it returns in File Explorer. The exported extender hands one shared handler to every file
 * node. QueryStatus decides when the command is enabled, and Exec builds an Index from the
 * selected file's full path before calling the writer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;

namespace VsGoToMarket
{
    [Export(typeof(INodeExtender))]
    public class PreparePullRequestCommandProvider : INodeExtender
    {
        private readonly IWorkspaceCommandHandler _handler = new PreparePullRequestCommand();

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

    public class PreparePullRequestCommand : IWorkspaceCommandHandler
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
            // selection[0] is read directly, because QueryStatus enables this command itself only
            // when exactly one file node is selected.
            var index = new Index((selection[0] as IFileNode).FullPath);
            var writer = new ContentWriter();

            var path = writer.PrepareWhatsNew(index);
            // The path is wrapped in quotes so that explorer.exe receives it as one argument even
            // when it contains spaces.
            Process.Start("explorer.exe", $"\"{path}\"");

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
 
            // This is the same enablement test as the other GTM file commands, keyed on the
            // PreparePullRequest id; any other case is deferred to the parent node.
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
        /// Both the package command group GUID and the command id must match.
        /// </summary>
        private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.PreparePullRequest;
        }
    }
}
