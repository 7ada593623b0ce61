/*
 * Registers, through a MEF export, a node extender that attaches one shared
 * GenerateReleaseNotesCommand handler to every file node in the workspace view. It adds no child
 * nodes, and folders and other nodes get no handler.
 */
using System.ComponentModel.Composition;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;

#pragma warning disable VSTHRD010, VSTHRD102

namespace VsGoToMarket;

[Export(typeof(INodeExtender))]
public class GenerateReleaseNotesCommandProvider : INodeExtender
{
    private readonly IWorkspaceCommandHandler _handler = new GenerateReleaseNotesCommand();

    public IChildrenSource ProvideChildren(WorkspaceVisualNodeBase parentNode)
    {
        return null;
    }

    public IWorkspaceCommandHandler ProvideCommandHandler(WorkspaceVisualNodeBase parentNode)
    {
        return parentNode is IFileNode ? _handler : null;
    }
}
