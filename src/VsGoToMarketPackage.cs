/*
 * Registers the extension's package with Visual Studio. Its attributes declare the menu resource,
 * the GUID from PackageGuids, background auto-load once the shell is initialized, and an icon for
 * .gtmconfig files. When the package loads, InitializeAsync registers its commands through the
 * toolkit.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Community.VisualStudio.Toolkit;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

using Task = System.Threading.Tasks.Task;

namespace VsGoToMarket
{
    /// <summary>
    /// AllowsBackgroundLoading works with the BackgroundLoad flag below, which lets auto-load run
    /// off the UI thread.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration(Vsix.Name, Vsix.Description, Vsix.Version)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(PackageGuids.VsGoToMarketString)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideBindingPath]
    [ProvideFileIcon(".gtmconfig", "KnownMonikers.Megaphone")]
    public sealed class VsGoToMarketPackage : ToolkitPackage
    {
        /// <summary>
        /// The toolkit's RegisterCommandsAsync finds the command classes in this assembly and
        /// registers them, which wires the menu items to their handlers.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await this.RegisterCommandsAsync();
        }

        private void AddGalleryFeed()
        {
            string key = @"ExtensionManager\Repositories\{d98c5781-96c4-4987-80b8-988537ce84f9}";

            using (var rkey = this.UserRegistryRoot.CreateSubKey(key))
            {
                rkey.SetValue("", "https://www.vsixgallery.com/feed/extension/" + Vsix.Id);

                rkey.SetValue("Priority", 100, RegistryValueKind.DWord);

                rkey.SetValue("Protocol", "ATOM Feed");

                rkey.SetValue("DisplayName", Vsix.Name);
            }
        }
    }
}
