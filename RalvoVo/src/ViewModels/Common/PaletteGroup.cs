using System.Collections.Generic;

using RalvoVo.ViewModels.Common;

namespace RalvoVo.ViewModels.Common;

/// <summary>Header plus the matched command rows underneath it.</summary>
internal sealed class PaletteGroup
{
    public PaletteGroup ( string title )
    {
        Title = title;
        // Rows starts empty and is a plain list, so rows added after binding raise no collection
        // notifications.
        Rows = new List<PaletteRow> ();
    }

    public string Title { get; }

    public List<PaletteRow> Rows { get; }
}
