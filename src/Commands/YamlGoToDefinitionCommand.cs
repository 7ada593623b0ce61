/*
 * Handles Go To Definition in YAML documents by treating the caret's line as a reference to a
 * content file and opening it. GetCommandState offers the command only for files that
 * Helpers.IsFileInGtmDirectory accepts. ExecuteCommand turns the line text into a path relative to
 * the current document's folder and opens that file if it exists.
 */
using System.ComponentModel.Composition;
using System.IO;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using Task = System.Threading.Tasks.Task;

namespace VsGoToMarket.Commands
{
    [Export(typeof(ICommandHandler))]
    [ContentType("yaml")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [Name("YamlGoToDefinitionCommand")]
    internal class YamlGoToDefinitionCommand : ICommandHandler<GoToDefinitionCommandArgs>
    {
        public string DisplayName => "YamlGoToDefinitionCommand";

        public bool ExecuteCommand(
            GoToDefinitionCommandArgs args, 
            CommandExecutionContext executionContext)
        {
            var triggerPoint = args.TextView.Caret.Position.BufferPosition;
            // The whole caret line is used, not the word under the caret: "- foo/bar.md" becomes
            // ["foo", "bar.md"].
            var filePath = args.TextView.TextBuffer.CurrentSnapshot.GetLineFromPosition(triggerPoint)
                                   .GetText().TrimStart('-').Trim().Split('/');

            // "foo/bar.md" maps to ..\foo\content\bar.md, and "bar.md" maps to content\bar.md;
            // segments after the second are ignored.
            var file = filePath.Length > 1 ? $@"..\{filePath[0]}\content\{filePath[1]}" : $@"content\{filePath[0]}";
            var path = Path.Combine(Path.GetDirectoryName(args.TextView.TextBuffer.GetFileName()) + @"\", file);

            // Returning false leaves the command unhandled, so other Go To Definition handlers can
            // still run.
            if (!File.Exists(path))
                return false;

            // The open is started without awaiting, so true is returned before the document
            // appears.
            VS.Documents.OpenAsync(path).FireAndForget();
            return true;
        }

        public CommandState GetCommandState(GoToDefinitionCommandArgs args)
        {
            string file = args?.TextView?.TextBuffer?.GetFileName();

            if (!string.IsNullOrEmpty(file) && Helpers.IsFileInGtmDirectory(file))
            {
                return CommandState.Available;
            }

            return CommandState.Unavailable;
        }
    }
}
