/*
 * Fixed identity values for the extension: its ID, display name, description, language, version,
 * author, tags and preview flag.
 */
namespace VsGoToMarket
{
    internal sealed class Vsix
    {
        public const string Id = "VsGoToMarket.af4b0801-a686-4952-ac47-a5975e9650d5";
        public const string Name = "VS GTM";
        public const string Description = @"Facilitates the viewing and edting of What's New content for Visual Studio";
        public const string Language = "en-US";
        public const string Version = "1.0.205";
        public const string Author = "Jordan Example";
        public const string Tags = "";
        public const bool IsPreview = false;
    }
}
