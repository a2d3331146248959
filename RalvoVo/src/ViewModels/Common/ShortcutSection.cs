using System.Collections.Generic;

using RalvoVo.ViewModels.Common;

namespace RalvoVo.ViewModels.Common;

/// <summary>One row of the keyboard-shortcuts reference.</summary>
internal sealed record ShortcutEntry ( string Action, string Keys );

/// <summary>A titled group of rows in the keyboard-shortcuts reference.</summary>
internal sealed record ShortcutSection ( string Title, IReadOnlyList<ShortcutEntry> Entries );
