/*
 * Holds the package, command-set and image-set GUIDs twice: as string constants, which attributes
 * such as the package's Guid attribute require, and as Guid values for runtime use.
 */
using System;

using Microsoft.VisualStudio.Shell;

namespace VsGoToMarket
{
    internal sealed class PackageGuids
    {
        public const string VsGoToMarketString = "22a0d8ce-e878-46d0-9c38-605149f3e15a";
        public const string guidWorkspaceExplorerToolWindowPackageCmdSetString = "cfb400f1-5c60-4f3c-856e-180d28def0b7";
        public const string CustomImagesString = "6c37b31b-6f8e-4f3a-be2b-c8d786b578b6";

        /// <summary>
        /// Each Guid is parsed from the string constant above it, so both forms of an identifier
        /// always agree.
        /// </summary>
        public static Guid VsGoToMarket = new Guid(VsGoToMarketString);
        public static Guid guidWorkspaceExplorerToolWindowPackageCmdSet = new Guid(guidWorkspaceExplorerToolWindowPackageCmdSetString);
        public static Guid CustomImages = new Guid(CustomImagesString);
    }
}
