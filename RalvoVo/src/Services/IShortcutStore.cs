/*
 * Contract for listing shortcut paths, reading a shortcut's target (which may be null), and
 * setting its target with a working directory.
 */
using System.Collections.Generic;

namespace RalvoVo.Services;

internal interface IShortcutStore
{
    IEnumerable<string> FindShortcuts();
    string? GetTarget(string shortcutPath);
    void SetTarget(string shortcutPath, string target, string workingDirectory);
}
