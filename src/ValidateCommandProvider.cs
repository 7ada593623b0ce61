/*
 * Exports through MEF a node extender that gives every file node one shared ValidateCommand
 * handler, returns no handler for other nodes and contributes no child nodes.
 */
using System.ComponentModel.Composition;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;

namespace VsGoToMarket
{
    [Export(typeof(INodeExtender))]
    public class ValidateCommandProvider : INodeExtender
    {
        /// <summary>
        /// Created once with the extender and reused for all file nodes.
        /// </summary>
        private readonly IWorkspaceCommandHandler _handler = new ValidateCommand();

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
}
