/*
 * Adds a workspace context-menu command that turns the release notes of a selected .yml file into
 * a bulletin JSON document, writes it to the temp folder and opens it in the editor. The exported
 * provider gives the shared handler to file nodes, and QueryStatus enables it for a single .yml
 * file in the GTM directory. Exec builds an Index, wraps the lazily generated bulletins in
 * BulletinDto and serializes them indented with Newtonsoft.Json.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Workspace.VSIntegration.UI;
using Newtonsoft.Json;

#pragma warning disable VSTHRD010, VSTHRD102

namespace VsGoToMarket;

[Export(typeof(INodeExtender))]
public class GenerateBulletinsCommandProvider : INodeExtender
{
    private readonly IWorkspaceCommandHandler _handler = new GenerateBulletinsCommand();

    public IChildrenSource ProvideChildren(WorkspaceVisualNodeBase parentNode)
    {
        return null;
    }

    public IWorkspaceCommandHandler ProvideCommandHandler(WorkspaceVisualNodeBase parentNode)
    {
        return parentNode is IFileNode ? _handler : null;
    }
}

public class GenerateBulletinsCommand : IWorkspaceCommandHandler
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

        // GenerateBulletins is an iterator, so no feature is read until JsonConvert enumerates
        // Bulletins during serialization.
        var dto = new BulletinDto(GenerateBulletins(index));

        var bulletins = JsonConvert.SerializeObject(dto, Formatting.Indented);

        // Example: index-17.10.yml becomes bulletins-17.10.json in the temp folder; Replace
        // changes every "index-" in the name, and WriteAllText overwrites an earlier file of that
        // name.
        var file = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(node.FileName, ".json").Replace("index-", "bulletins-"));
        File.WriteAllText(file, bulletins);
        VS.Documents.OpenAsync(file).FireAndForget();

        return VSConstants.S_OK;
    }

    private static IEnumerable<Bulletin> GenerateBulletins(Index index)
    {
        foreach (Feature feature in index.ReleaseNotes)
        {
            // Prefers LearnMoreUrl and falls back to DevComUrl when it is null or empty.
            string learnMoreLink = string.IsNullOrEmpty(feature.LearnMoreUrl) ? feature.DevComUrl : feature.LearnMoreUrl;
            // Links containing lower-case "youtube" get the video label; a feature with neither link
            // gets "Learn more" and no link.
            string learnMoreDescription = learnMoreLink?.Contains("youtube") == true ? "Watch video" : "Learn more";

            // Guid(byte[]) needs exactly 16 bytes: padding to 16 characters yields at least 16
            // bytes, and Take(16) drops the rest. For example, "abc" becomes "abc-------------".
            // The same ID always gives the same Guid, and IDs sharing their first 16 UTF-8 bytes
            // collide.
            Guid id = new(Encoding.UTF8.GetBytes(feature.FeatureID.PadRight(16, '-')).Take(16).ToArray());

            yield return new Bulletin(feature.Title, feature.Description, id, learnMoreDescription, learnMoreLink);
        }
    }

    public class BulletinDto(IEnumerable<Bulletin> bulletins)
    {
        /// <summary>
        /// Puts the sequence under the top-level JSON key "bulletins".
        /// </summary>
        [JsonProperty("bulletins")]
        public readonly IEnumerable<Bulletin> Bulletins = bulletins;
    }

    [Serializable]
    public record Bulletin (string title, string description, Guid id, string learnMoreLinkDescription, string learnMoreLink, string illustrationId = "ProductVSWin_2");

    public bool QueryStatus(List<WorkspaceVisualNodeBase> selection, Guid pguidCmdGroup, uint nCmdID, ref uint cmdf, ref string customTitle)
    {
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
        return pguidCmdGroup == PackageGuids.VsGoToMarket && nCmdID == PackageIds.GenerateBulletins;
    }
}
