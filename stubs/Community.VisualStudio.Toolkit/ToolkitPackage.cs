// Replaces the Community.VisualStudio.Toolkit package, which NuGet does not serve here: the package base
// class and the command registration that VsGoToMarketPackage and OpenFolderCommand use, handing on to
// the Visual Studio SDK's AsyncPackage and OleMenuCommandService.
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    public abstract class ToolkitPackage : AsyncPackage
    {
        /// <summary>
        /// Adds every [Command(id)] command of the package's assembly to the menu command service,
        /// in the command set named by the package's own Guid.
        /// </summary>
        public async Task RegisterCommandsAsync()
        {
            var commandService = (OleMenuCommandService)await GetServiceAsync(typeof(IMenuCommandService));

            foreach (Type type in GetType().Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IToolkitCommand).IsAssignableFrom(t)))
            {
                CommandAttribute attribute = type.GetCustomAttribute<CommandAttribute>();

                if (attribute != null)
                {
                    var command = (IToolkitCommand)Activator.CreateInstance(type);
                    commandService.AddCommand(new OleMenuCommand(command.Execute, new CommandID(GetType().GUID, attribute.Id)));
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    internal interface IToolkitCommand
    {
        void Execute(object sender, EventArgs e);
    }

    public abstract class BaseCommand<T> : IToolkitCommand where T : BaseCommand<T>
    {
        protected abstract Task ExecuteAsync(OleMenuCmdEventArgs e);

        void IToolkitCommand.Execute(object sender, EventArgs e)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(() => ExecuteAsync((OleMenuCmdEventArgs)e)).FireAndForget(true);
        }
    }
}
