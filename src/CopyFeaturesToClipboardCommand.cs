/*
 * Adds a workspace context-menu command that builds an Index from a single selected .yml file and
 * copies its release notes to the clipboard, grouped by area. The exported provider hands one
 * shared handler to every file node. The workspace asks QueryStatus whether to enable the command
 * and calls Exec when it is chosen. Exec writes each group twice, as HTML with encoded headings
 * and list items and as Markdown bullets, and passes both texts on.
 */
using System;
using System.Text;
using System.Windows;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;

#pragma warning disable VSTHRD010, VSTHRD102


namespace VsGoToMarket;

[Export(typeof(INodeExtender))]
public class CopyFeaturesToClipboardCommandProvider : INodeExtender
{
    /// <summary>
    /// One handler instance serves all file nodes, and the command class has no fields, so nothing
    /// carries over between selections.
    /// </summary>
    private readonly IWorkspaceCommandHandler _handler = new CopyFeaturesToClipboardCommand();

    public IChildrenSource ProvideChildren(WorkspaceVisualNodeBase parentNode)
    {
        return null;
    }

    public IWorkspaceCommandHandler ProvideCommandHandler(WorkspaceVisualNodeBase parentNode)
    {
        return parentNode is IFileNode ? _handler : null;
    }
}

public class CopyFeaturesToClipboardCommand : IWorkspaceCommandHandler
{
    public bool IgnoreOnMultiselect => true;
    public int Priority => 100;

    public int Exec(List<WorkspaceVisualNodeBase> selection, Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(Exec));

        if (!IsSupportedCommand(pguidCmdGroup, nCmdID))
        {
            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        IFileNode node = selection.FirstOrDefault() as IFileNode;
        var index = new Index(node.FullPath);
        // Groups the notes by Area and orders the groups by each area's position in the configured
        // Areas list, so the output follows the configured area order rather than file order.
        var features = index.ReleaseNotes.GroupBy(d => d.Area).OrderBy(g => index.Config.Areas.IndexOf(g.Key));
        var htmlBuilder = new StringBuilder();
        var markdownBuilder = new StringBuilder();

        foreach (var featureGroup in features)
        {
            htmlBuilder.AppendLine();
            htmlBuilder.AppendLine($"<h2>{WebUtility.HtmlEncode(featureGroup.Key)}</h2>");
            htmlBuilder.AppendLine("<ul>");
            
            markdownBuilder.AppendLine($"{featureGroup.Key}");
            markdownBuilder.AppendLine("");
            
            foreach (var feature in featureGroup)
            {
                htmlBuilder.AppendLine($"<li><b>{WebUtility.HtmlEncode(feature.Title)}</b>: {WebUtility.HtmlEncode(feature.Description)}</li>");
                markdownBuilder.AppendLine($"- {feature.Title}: {feature.Description}");
            }
            
            htmlBuilder.AppendLine("</ul>");
            markdownBuilder.AppendLine();
        }

        // The HTML text goes on the clipboard as plain text first, then ClipboardHelper gets both
        // the HTML and Markdown versions; Trim drops the blank line that leads the first group.
        Clipboard.SetDataObject(new DataObject(DataFormats.Text, htmlBuilder.ToString().Trim(), false), copy: true);
        ClipboardHelper.CopyToClipboard(htmlBuilder.ToString().Trim(), markdownBuilder.ToString().Trim());

        VS.StatusBar.ShowMessageAsync("Features copied to clipboard").FireAndForget();
        return VSConstants.S_OK;
    }

    public bool QueryStatus(List<WorkspaceVisualNodeBase> selection, Guid pguidCmdGroup, uint nCmdID, ref uint cmdf, ref string customTitle)
    {
        // A multi-selection or a folder gets false without asking the parent; the supported
        // command is enabled only for a file whose name ends in a case-sensitive ".yml" and that
        // Helpers places in the GTM directory.
        if (selection.Count != 1 || selection[0] is IFolderNode)
            return false;

        if (IsSupportedCommand(pguidCmdGroup, nCmdID))
        {
            if (selection[0] is IFileNode node && (node.FileName.EndsWith(".yml") && Helpers.IsFileInGtmDirectory(node.FullPath)))
            {
                cmdf = (uint)OLECMDF.OLECMDF_ENABLED | (uint)OLECMDF.OLECMDF_SUPPORTED;

                return true;
            }
        }

        // Let the real parent handle the command
        return selection[0].Parent.QueryStatus(pguidCmdGroup, nCmdID, ref cmdf, ref customTitle);
    }

    private static bool IsSupportedCommand(Guid pguidCmdGroup, uint nCmdID)
    {
        // Both the command group GUID and the command ID must match.
        return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.CopyFeaturesToClipboard;
    }
}
