/*
 * Handles the Validate command for a single YAML file inside a GTM folder tree in the workspace
 * view. QueryStatus claims the command only for that case and passes every other query to the
 * parent node. Exec runs on the UI thread and builds an Index from the selected file. It collects
 * the errors from ValidateAll and hands them to ErrorList under the index's path. When there are
 * errors, it brings the Error List window forward in a fire-and-forget task, so Exec returns
 * without waiting for the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;
using VsGoToMarket.Validation;

namespace VsGoToMarket
{
    /// <summary>
    /// Workspace command handler that validates the selected release YAML file and every feature it
    /// lists, and shows the errors in the Error List.
    /// </summary>
    public class ValidateCommand : IWorkspaceCommandHandler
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

            var index = new Index((selection.FirstOrDefault() as IFileNode).FullPath);
            ErrorTask[] errors = index.ValidateAll().ToArray();

            ErrorList.AddErrors(index.FullPath, errors);

            // The window is only raised when something was found, and RunAsync lets Exec return
            // S_OK before the service arrives.
            if (errors.Any())
            {
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    IVsErrorList errorList = await VS.GetRequiredServiceAsync<SVsErrorList, IVsErrorList>();
                    errorList.BringToFront();
                }).FireAndForget();
            }

            return VSConstants.S_OK;
        }

        public bool QueryStatus(List<WorkspaceVisualNodeBase> selection,
            Guid pguidCmdGroup,
            uint nCmdID,
            ref uint cmdf,
            ref string customTitle)
        {
            // Multiple selections and folders are never claimed.
            if (selection.Count != 1 || selection[0] is IFolderNode)
            {
                return false;
            }

            // EndsWith here is case-sensitive, so a file ending in ".YML" falls through to the
            // parent.
            if (IsSupportedCommand(pguidCmdGroup, nCmdID) &&
                selection[0] is IFileNode f &&
                f.FileName.EndsWith(".yml") &&
                Helpers.IsFileInGtmDirectory(f.FullPath))
            {
                // 3 is OLECMDF_SUPPORTED (1) combined with OLECMDF_ENABLED (2).
                cmdf = 3;
                return true;
            }
            // The parent node decides for other commands and files, so other handlers still get
            // their say.
            return selection[0].Parent.QueryStatus(pguidCmdGroup, nCmdID, ref cmdf, ref customTitle);
        }

        private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
        {
            return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.Validate;
        }
    }
}
