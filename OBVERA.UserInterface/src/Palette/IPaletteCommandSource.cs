using System.Collections.Generic;

namespace OBVERA.UserInterface.Palette
{
    /// <summary>
    /// A page that contributes entries to the command palette.
    /// </summary>
    public interface IPaletteCommandSource
    {
        /// <summary>
        /// Entries this page adds to the palette while it is shown.
        /// </summary>
        System.Collections.Generic.IEnumerable<PaletteCommand> GetPaletteCommands();

        /// <summary>
        /// Optional context label for the palette. <c>null</c> by default.
        /// </summary>
        public string PaletteContext => null;

        /// <summary>
        /// Lets the page handle a palette search itself. Returns <c>false</c> by default,
        /// meaning the page did not handle it.
        /// </summary>
        public bool TryPaletteSearch(string text) => false;
    }
}
