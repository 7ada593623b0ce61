/*
 * Numeric IDs for the package's menu groups, menus and commands; Visual Studio identifies each
 * command-table item by one of these IDs together with a command-set GUID from PackageGuids.
 */
namespace VsGoToMarket
{
    internal sealed class PackageIds
    {
        /// <summary>
        /// Group IDs run 1 to 6, menu IDs sit in the 100s and command IDs start at 1000, so the
        /// three kinds never overlap within this package's own set.
        /// </summary>
        public const int VsToolbarGroup = 0x0001;
        public const int VsToolbarActionGroup = 0x0002;
        public const int VsToolbarAboutGroup = 0x0003;
        public const int WorkspaceContextMenuGroup = 0x0004;
        public const int WorkspaceContextMenuGenerateGroup = 0x0005;
        public const int WorkspaceContextMenuValidationGroup = 0x0006;

        public const int VsMenu = 100;
        public const int WorkspaceContextMenuQuarterbackMenu = 101;

        // Command IDs.
        public const int OpenFolder = 1000;
        public const int LearnMore = 1001;
        public const int Preview = 1002;
        public const int Validate = 1003;
        public const int GenerateReleaseNotes = 1004;
        public const int GenerateBulletins = 1005;
        public const int PreparePullRequest = 1006;
        public const int CreateEmail = 1007;
        public const int CopyFeaturesToClipboard = 1008;
        public const int GenerateReleaseNotesIde = 1009;
        public const int CreateAuthorEmail = 1010;

        /// <summary>
        /// These values can repeat one used above, as idmWSE_ContextMenu and VsToolbarActionGroup
        /// both equal 0x0002; an ID means something only together with its GUID.
        /// </summary>
        public const int idmWSE_ContextMenu = 0x0002;

        public const int idgWSE_ContextMenu_BuildDebugActions = 0x0014;

        public const int idgWSE_ContextMenu_FileContextActions = 0x0017;

        public const int idgAddNew_FilesFolders = 0x2201;

        public const int idgWSE_ContextMenu_ScopeActions = 0x0016;

        public const int Icon = 1;
    }
}
