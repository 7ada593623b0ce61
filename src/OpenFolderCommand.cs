using System;
using System.IO;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace VsGoToMarket
{
    [Command(PackageIds.OpenFolder)]
    internal sealed class OpenFolderCommand : BaseCommand<OpenFolderCommand>
    {
        protected override async Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // If OneDriveCommercial is unset there is no default folder, and the dialog below opens.
            var defaultPath = Environment.GetEnvironmentVariable("OneDriveCommercial") is string oneDrive ? Path.Combine(oneDrive, "VS GTM", "What's New") : null;

            if (Directory.Exists(defaultPath))
            {
                // The path is quoted so spaces such as in "What's New" stay one argument.
                await VS.Commands.ExecuteAsync("File.OpenFolder", $"\"{defaultPath}\"");
                await VS.Commands.ExecuteAsync("View.SolutionExplorer");
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Select the .gtmconfig file for your workspace",
                Filter = ".gtmconfig files (*.gtmconfig)|*.gtmconfig|All files (*.*)|*.*"
            };

            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            Config config = await Config.LoadAsync(dialog.FileName);
            // baseDir is made relative to the config file: forward slashes become backslashes,
            // leading and trailing slashes are stripped and dot folders resolved, so "./content"
            // gives "<config dir>\content" and "../content" "<parent dir>\content".
            var folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(dialog.FileName), config.BaseDir.Replace('/','\\').Trim('\\')));

            if (Directory.Exists(folder))
            {
                await VS.Commands.ExecuteAsync("File.OpenFolder", $"\"{folder}\"");
                await VS.Commands.ExecuteAsync("View.SolutionExplorer");
            }
            else
            {
                await VS.MessageBox.ShowErrorAsync(
                    "The 'baseDir' property doesn't point to a existing directory on disk");
            }
        }
    }
}
