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
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("VS GTM", "Facilitates the viewing and edting of What's New content for Visual Studio", "1.0.205")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(PackageGuids.VsGoToMarketString)]
    [ProvideAutoLoad("{E80EF1CB-6D64-4609-8FAA-FEACFD3BC89F}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideBindingPath]
    [ProvideFileIcon(".gtmconfig", "KnownMonikers.Megaphone")]
    public sealed class VsGoToMarketPackage : ToolkitPackage
    {
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await this.RegisterCommandsAsync();
        }

        private void AddGalleryFeed()
        {
            string key = @"ExtensionManager\Repositories\{d98c5781-96c4-4987-80b8-988537ce84f9}";

            using (var rkey = this.UserRegistryRoot.CreateSubKey(key))
            {
                rkey.SetValue("", "https://www.vsixgallery.com/feed/extension/VsGoToMarket.af4b0801-a686-4952-ac47-a5975e9650d5");

                rkey.SetValue("Priority", 100, RegistryValueKind.DWord);

                rkey.SetValue("Protocol", "ATOM Feed");

                rkey.SetValue("DisplayName", "VS GTM");
            }
        }
    }
}
