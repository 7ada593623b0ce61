// Replaces the Community.VisualStudio.Toolkit package, which NuGet does not serve here: registers the
// image moniker that Visual Studio shows for files with the given extension.
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    public sealed class ProvideFileIconAttribute : RegistrationAttribute
    {
        private readonly string _extension;
        private readonly string _moniker;

        public ProvideFileIconAttribute(string extension, string moniker)
        {
            _extension = extension;
            _moniker = moniker;
        }

        public override void Register(RegistrationContext context)
        {
            using (Key key = context.CreateKey(@"ShellFileAssociations\" + _extension))
            {
                key.SetValue("DefaultIconMoniker", _moniker);
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(@"ShellFileAssociations\" + _extension);
        }
    }
}
