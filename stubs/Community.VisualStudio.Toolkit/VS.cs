// Replaces the Community.VisualStudio.Toolkit package, which NuGet does not serve here: the VS entry
// point with the services the extension calls, handing on to DTE and the shell's own services.
using System;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Community.VisualStudio.Toolkit
{
    public static class VS
    {
        public static CommandsService Commands { get; } = new CommandsService();

        public static DocumentsService Documents { get; } = new DocumentsService();

        public static MessageBoxService MessageBox { get; } = new MessageBoxService();

        public static StatusBarService StatusBar { get; } = new StatusBarService();

        public static async Task<TInterface> GetRequiredServiceAsync<TService, TInterface>() where TInterface : class
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(TService)) as TInterface
                ?? throw new InvalidOperationException($"The service {typeof(TService).Name} is not available.");
        }
    }

    public class CommandsService
    {
        public async Task ExecuteAsync(string name, string args = "")
        {
            DTE dte = await VS.GetRequiredServiceAsync<SDTE, DTE>();
            dte.ExecuteCommand(name, args);
        }
    }

    public class DocumentsService
    {
        public async Task<DocumentView> OpenAsync(string file)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out IVsWindowFrame frame);
            frame.Show();

            IVsTextView vsTextView = VsShellUtilities.GetTextView(frame);
            IComponentModel componentModel = await VS.GetRequiredServiceAsync<SComponentModel, IComponentModel>();
            IWpfTextView textView = vsTextView == null ? null : componentModel.GetService<IVsEditorAdaptersFactoryService>().GetWpfTextView(vsTextView);
            return new DocumentView(textView);
        }
    }

    public class DocumentView
    {
        public DocumentView(IWpfTextView textView)
        {
            TextView = textView;
        }

        public IWpfTextView TextView { get; }
    }

    public class MessageBoxService
    {
        public async Task ShowErrorAsync(string text)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.ShowMessageBox(ServiceProvider.GlobalProvider, text, null, OLEMSGICON.OLEMSGICON_CRITICAL,
                OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }

    public class StatusBarService
    {
        public async Task ShowMessageAsync(string text)
        {
            IVsStatusbar statusBar = await VS.GetRequiredServiceAsync<SVsStatusbar, IVsStatusbar>();
            // The Toolkit thaws a frozen status bar before setting text; this stub calls SetText
            // directly, so a frozen bar keeps its old text.
            statusBar.SetText(text);
        }
    }
}
