/*
 * Wires the song manager view to its view model: it turns key presses into view-model commands,
 * saves and restores the song grid's column layout and sort, and rebuilds the Tags, repair Presets
 * and Views menus. Column state has two copies: the live grid columns and the configs stored in
 * _appSettings.DataGridColumnConfigs under GridKey. SyncConfigsFromColumns copies the live state
 * into the stored configs. ApplyLayout pushes configs into the columns and then syncs back.
 * OnDataContextChanged detaches the previous view model and attaches the new one through events
 * and delegates. OnClose saves the layout before the view model flushes its user data.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.LocalTools;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.SongManager
{
    public partial class SongManagerView : UserControl, IClosableView
    {
        /// <summary>
        /// Returns early when there is no SongManagerViewModel or a dialog is open, so no shortcut
        /// fires underneath a dialog. Each matching case sets e.Handled, which stops the key from
        /// travelling further.
        /// </summary>
        private void OnViewKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not SongManagerViewModel vm)
            {
                return;
            }

            if (vm.IsDialogOpen) return;

            var mods = e.KeyModifiers;

            // Where is keyboard focus right now? Used to keep single keys (space, delete)
            // from firing while the user is typing in a text box or focus is on a button.
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            // A cell editor can be a TextBox inside the grid, so inTextInput and isGridFocus may
            // both be true at once.
            bool inTextInput = focused is TextBox;
            var ancestor = focused as Visual;
            // FindAncestorOfType is called with includeSelf true, so focus on the grid itself or
            // on any element inside it counts as grid focus.
            bool isGridFocus = ancestor != null && ancestor.FindAncestorOfType<Avalonia.Controls.DataGrid>(true) == SongListMaster;
            // Space should only play a song when focus is inside the grid and not on a text box,
            // toggle button or button, where Space would otherwise type a character or activate
            // that control.
            bool spaceEnterOK =
                isGridFocus && !inTextInput && focused is not ToggleButton
                && focused is not Button;

            // Commands that change songs (delete, edit, enable/disable, full rescan) run only
            // while MenuStripEnabled is true.
            bool grabbedByView = vm.MenuStripEnabled;

            switch (e.Key)
            {
                // Delete needs no modifiers, focus in the grid and no text input, so pressing
                // Delete while editing a cell never removes songs.
                case Key.Delete when mods == KeyModifiers.None && ( grabbedByView && !inTextInput && isGridFocus ):
                    vm.HandleSongDeleteCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Escape when mods == KeyModifiers.None:
                    // Escape works in two steps: the first press clears a non-empty search; once
                    // the search is empty, a press with grid focus hides the detail panel.
                    if ( !string.IsNullOrEmpty(vm.SearchText) )
                    {
                        vm.ClearSearchCommand.Execute(null);
                        e.Handled = true;
                    }
                    else
                    if (isGridFocus && vm.IsDetailPanelVisible)
                    {
                        vm.IsDetailPanelVisible = false;
                        e.Handled = true;
                    }
                    break;
                case Key.F:
                    if (IsPlatformModifier(mods))
                    { 
                        // Selecting all of the search text lets new typing replace the old query.
                        SearchTextBox.Focus(NavigationMethod.Unspecified);
                        SearchTextBox.SelectAll();
                        e.Handled = true;
                    }
                    break;
                case Key.S:
                    // Needs Shift together with the platform modifier, matching the Ctrl+Shift+S
                    // gesture shown in the Views menu.
                    if (IsPlatformModifier(mods) && mods.HasFlag(KeyModifiers.Shift))
                    {
                        vm.SaveCurrentViewCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;

                case Key.T:
                    // Shift must be absent and focus must be in the grid; this matches the Ctrl+T
                    // gesture on the Tags menu's "Edit tags..." item.
                    if (IsPlatformModifier(mods) && !mods.HasFlag(KeyModifiers.Shift) && isGridFocus)
                    {
                        vm.OpenTagEditorCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;

                case Key.D0: case Key.D1: case Key.D2: case Key.D3: case Key.D4: case Key.D5:
                    if (mods == KeyModifiers.Alt & isGridFocus)
                    {
                        // The rating comes from the key's offset from D0, so Alt+D3 gives 3 - 0
                        // and passes the string "3". This relies on D0 to D5 being consecutive
                        // enum values.
                        vm.RateSelectedCommand.Execute(((int)e.Key-(int)Key.D0).ToString());
                        e.Handled = true;
                    }
                    break;
                case Key.NumPad0: case Key.NumPad1: case Key.NumPad2: case Key.NumPad3: case Key.NumPad4: case Key.NumPad5:
                    if (mods == KeyModifiers.Alt & isGridFocus)
                    {
                        // Works the same way as the top-row digits: Alt+NumPad4 passes "4".
                        vm.RateSelectedCommand.Execute(((int)e.Key-(int)Key.NumPad0).ToString());
                        e.Handled = true;
                    }
                    break;

                case Key.E:
                    if (IsPlatformModifier(mods))
                    {
                        if (grabbedByView) { vm.EditSongInformationCommand.Execute(null); }
                        // The key counts as handled even when the edit is blocked, so the gesture
                        // never reaches another handler.
                        e.Handled = true;
                    }
                    break;
                case Key.A:
                    if (IsPlatformModifier(mods))
                    {
                        // The key is consumed even when SelectAllEnabled is false. This also stops
                        // the text box's own select-all while focus is in the search box.
                        if (vm.SelectAllEnabled) { vm.SelectAllSongsCommand.Execute(null); }
                        e.Handled = true;
                    }
                    break;
                case Key.G:
                    if (IsPlatformModifier(mods))
                    { 
                        // Toggles the filter panel no matter where focus is.
                        vm.IsFilterPanelOpen = !vm.IsFilterPanelOpen;
                        e.Handled = true;
                    }
                    break;
                case Key.D:
                    if(IsPlatformModifier(mods) && isGridFocus)
                    {
                        if (grabbedByView) { vm.ToggleEnableDisableSongsCommand.Execute(null); }
                        e.Handled = true;
                    }
                    break;
                case Key.F5:
                    if (mods == KeyModifiers.None)
                    {
                        // Plain F5 always starts the normal rescan. Shift+F5 starts a full rescan,
                        // and only while grabbedByView is true.
                        vm.TriggerRescanCommand.Execute(null);
                        e.Handled = true;
                    }
                    else
                    if (mods == KeyModifiers.Shift)
                    {
                        if (grabbedByView) { vm.FullRescanCommand.Execute(null); }
                        e.Handled = true;
                    }
                    break;
                case Key.Space:
                    if (mods == KeyModifiers.None && spaceEnterOK)
                    {
                        // With grid focus and no modifiers, Space plays or pauses the selected
                        // song.
                        vm.PlayPauseSelectedSongCommand.Execute(null);
                        e.Handled = true;
                    }
                    break;
            }
        }

        public void OnClose()
        {
            // The layout is saved first, then the view model flushes its user data.
            SaveColumnLayout();
            // Flush pending user data to disk before the plugin unloads.
            (DataContext as SongManagerViewModel)?.FlushUserDataOnClose();
        }

        /// <summary>
        /// Writes the live grid state to settings: column configs, detail panel width, sort
        /// direction, then the settings file and the grid state file.
        /// </summary>
        private void SaveColumnLayout()
        {
            // Copy the live column state into the saved configs.
            SyncConfigsFromColumns();

            // Save detail panel width if panel is open and visible
            var detailPanelColumn = SongGridHost.ColumnDefinitions[2];
            // The width is remembered only when the panel is visible, has an absolute width and is
            // at least 200 pixels wide. A 150-pixel panel keeps the earlier stored width.
            if (DetailPanelBorder.IsVisible && detailPanelColumn.Width.IsAbsolute)
            {
                if ( detailPanelColumn.Width.Value >= 200 )
                {
                    _detailPanelWidth = detailPanelColumn.Width;
                }
            }
            // The "0" format rounds to a whole number, so a width of 312.6 is stored as "313".
            _appSettings.UiState[SongManagerViewModel.DetailPanelWidthKey] =
                _detailPanelWidth.Value.ToString("0", CultureInfo.InvariantCulture);

            // Save the sort direction of the collection view's first sort description.
            if (DataContext is SongManagerViewModel vm && vm.SongCollectionView is { SortDescriptions.Count: > 0 } view)
            {
                var sortDesc = view.SortDescriptions[0];
                // Only the direction of the first sort description is saved here. The sort column
                // itself is recorded in ApplyLayout.
                _appSettings.SortAscending = sortDesc.Direction == System.ComponentModel.ListSortDirection.Ascending;
            }

            _appSettings.SaveSettingsToFile();
            // Writes the grid's own state to GridStatePath after the settings file has been saved.
            SongGridState.Save(SongListMaster, GridStatePath);
        }

        private void SyncConfigsFromColumns()
        {
            // Does nothing when no configs are stored under GridKey.
            if (!_appSettings.DataGridColumnConfigs.TryGetValue(GridKey, out var configs)) return;
            foreach (var column in SongListMaster.Columns)
            {
                // Columns are matched to configs by header text. A column without a config is
                // skipped, and if two configs share a header only the first is updated.
                var config = configs.FirstOrDefault(c => c.Header == (column.Header?.ToString() ?? ""));
                if (config is null) continue;
                config.DisplayIndex = column.DisplayIndex;
                // A non-finite width is stored as 0, which restores as Auto.
                var w = column.Width.Value;
                config.Width = double.IsFinite(w) ? w : 0;
                config.IsVisible = column.IsVisible;
            }
        }

        /// <summary>
        /// Load and migrate the saved layout at startup (renamed headers, V1/hidden
        /// migrations), falling back to defaults when nothing's saved.
        /// </summary>
        private void InitializeColumnLayout(DataGridTools dataGridTools)
        {
            var specs = ColumnSpecs();
            _appSettings.DataGridColumnConfigs.TryGetValue(GridKey, out var layout);
            // A missing or empty stored layout counts as a first run: all migrations are skipped
            // and defaults are applied instead.
            bool firstRun = layout is null || layout.Count == 0;

            // Renamed headers are migrated first so that the later steps see current header names.
            bool changed = !firstRun && SongGridLayout.MigrateRenamedHeaders(layout);
            // The saved sort pointed at an old header on an upgraded layout.
            if (!string.IsNullOrEmpty(_appSettings.SortColumn))
            {
                // CurrentHeader maps an old header name to its new one; when they differ, the
                // stored sort column is updated.
                var renamed = SongGridLayout.CurrentHeader(_appSettings.SortColumn);
                if (renamed != _appSettings.SortColumn)
                {
                    _appSettings.SortColumn = renamed;
                    changed = true;
                }
            }
            if (changed)
            {
                _appSettings.SaveSettingsToFile();
            }

            // The remaining steps run in a fixed order: V1 migration, adding missing columns as
            // hidden, then normalizing. Each saves the file only when it changed the layout.
            if (!firstRun && SongGridLayout.MigrateV1(layout, specs))
            {
                _appSettings.SaveSettingsToFile();
            }
            if (!firstRun && SongGridLayout.AddMissingHidden(layout, specs))
            {
                _appSettings.SaveSettingsToFile();
            }
            if (!firstRun && SongGridLayout.Normalize(layout, specs))
            {
                _appSettings.SaveSettingsToFile();
            }

            // On a first run the defaults are applied only after the columns have been
            // initialized, and no sort is set.
            dataGridTools.InitializeColumns(SongListMaster, GridKey);
            if (firstRun)
            {
                ApplyLayout(SongGridLayout.Defaults(specs), sortColumn: null, sortAscending: null);
            }
        }

        /// <summary>
        /// The grid's column inventory as header/tag/width specs, for layout migration
        /// and reset.
        /// </summary>
        private List<ColumnSpec> ColumnSpecs() =>
            SongListMaster.Columns
                .Select(c =>
                {
                    // Columns with a null header get an empty header and are then dropped by the
                    // Where below.
                    var header = c.Header?.ToString() ?? "";
                    // The tag falls back to the header. A width that is not absolute (Auto or
                    // star) is recorded as 0.
                    return new ColumnSpec(header, c.Tag as string ?? header,
                        c.Width.IsAbsolute ? c.Width.Value : 0);
                })
                .Where(c => c.Header.Length > 0)
                .ToList();

        /// <summary>
        /// A null layout skips all column work, so only the sort is applied.
        /// </summary>
        private void ApplyLayout(IReadOnlyList<DataGridColumnConfig>? layout,
            string? sortColumn, bool? sortAscending)
        {
            // Apply column layout (widths, order, visibility)
            if (layout is not null)
            {
                // Maps each non-empty header to its column. Headers must be unique, because
                // ToDictionary throws on a repeated key.
                var columns = SongListMaster.Columns
                    .Where(c => !string.IsNullOrEmpty(c.Header?.ToString()))
                    .ToDictionary(c => c.Header!.ToString()!);
                // Entries with old header names are replaced by new config objects under the
                // current name. The caller's entries are never modified, and entries already
                // current are reused as they are.
                layout = layout
                    .Select(t => t.Header == SongGridLayout.CurrentHeader(t.Header) ? t :
                        new DataGridColumnConfig {
                            Header = SongGridLayout.CurrentHeader(t.Header),
                            PropertyName = t.PropertyName,
                            Width = t.Width,
                            DisplayIndex = t.DisplayIndex,
                            IsVisible = t.IsVisible })
                    .ToList();

                foreach (var targetInfo in layout)
                {
                    // Layout entries whose header matches no live column are ignored.
                    if (!columns.TryGetValue(targetInfo.Header, out var column)) continue;
                    column.IsVisible = targetInfo.IsVisible;

                    // Widths of 10 or more become fixed pixel widths and 0 becomes Auto. Any other
                    // value, such as 5 or a negative number, leaves the column's current width
                    // unchanged.
                    if (targetInfo.Width >= 10)
                    {
                        column.Width = new DataGridLength(targetInfo.Width);
                    }
                    else if ( targetInfo.Width == 0 )
                    {
                        column.Width = DataGridLength.Auto;
                    }
                }

                // Reorder: place columns in their saved DisplayIndex order
                var ordered = layout
                    .Where(t => columns.ContainsKey(t.Header))
                    .OrderBy(t => t.DisplayIndex)
                    .Select(t => columns[t.Header])
                    .ToList();
                // Columns the layout does not mention are appended in their current order, and
                // then indices 0 to n-1 are assigned. Example: if the layout gives Artist 0 and
                // Title 2, and the grid also has Album, the result is Artist 0, Title 1, Album 2.
                ordered.AddRange(SongListMaster.Columns.Except(ordered).OrderBy(c => c.DisplayIndex));
                for (int i = 0; i < ordered.Count; i++)
                {
                    ordered[i].DisplayIndex = i;
                }

                // Copies the applied state back into the stored configs, so the two copies agree.
                SyncConfigsFromColumns();
            }

            // Apply sort state
            if (!string.IsNullOrEmpty(sortColumn))
            {
                // old header may lag the live 'current'.
                sortColumn = SongGridLayout.CurrentHeader(sortColumn);
                var sortCol = SongListMaster.Columns.FirstOrDefault(
                    c => c.Header?.ToString() == sortColumn);
                if (sortCol is not null)
                {
                    // A missing direction defaults to ascending. The settings are updated only if
                    // a column with that header exists.
                    var asc = sortAscending ?? true;
                    sortCol.Sort(asc ? ListSortDirection.Ascending : ListSortDirection.Descending);
                    _appSettings.SortColumn = sortColumn;
                    _appSettings.SortAscending = asc;
                }
            }
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // The old view model is detached from every event and delegate, so it can no longer
            // call into this view.
            if ( _boundVm != null )
            {
                _boundVm.LayoutRequested -= OnLayoutRequested;
                _boundVm.ResetLayoutRequested -= OnResetLayoutRequested;
                _boundVm.PresetLayoutRequested -= OnPresetLayoutRequested;
                _boundVm.SelectionCleared -= OnSelectionCleared;
                _boundVm.CaptureColumnLayout = null;
                _boundVm.CaptureColumnFilters = null;
                _boundVm.RestoreColumnFilters = null;
            }

            _boundVm = DataContext as SongManagerViewModel;
            if ( _boundVm != null )
            {
                // ColumnFilters is set before the _appSettings check, so the filtering model is
                // handed over even when the layout wiring is skipped.
                _boundVm.ColumnFilters = SongListMaster.FilteringModel;
            }

            if (_boundVm == null || _appSettings == null)
            {
                return;
            }

            _boundVm.LayoutRequested += OnLayoutRequested;
            _boundVm.ResetLayoutRequested += OnResetLayoutRequested;
            _boundVm.PresetLayoutRequested += OnPresetLayoutRequested;
            _boundVm.SelectionCleared += OnSelectionCleared;

            // Let the view model read and restore the grid's column layout and filters.
            _boundVm.CaptureColumnLayout = () =>
            {
                // Syncing first makes the captured layout match the live columns. The result is a
                // new list holding the same config objects, or an empty list when nothing is
                // stored.
                SyncConfigsFromColumns();
                return _appSettings.DataGridColumnConfigs.TryGetValue(GridKey, out var layout)
                    ? [.. layout] : [];
            };
            _boundVm.CaptureColumnFilters = () => SongGridState.SaveFilters(SongListMaster);
            _boundVm.RestoreColumnFilters = state => SongGridState.RestoreFilters(SongListMaster, state);

            // Rebuild the Views menu for the newly bound view model.
            if (ViewsButton.Flyout is MenuFlyout ready)
            {
                // The Views menu is rebuilt only when the flyout is already a MenuFlyout.
                RebuildViewsMenu(ready);
            }
        }

        // Raised by the view model to apply a layout and sort to the grid.
        private void OnLayoutRequested(IReadOnlyList<DataGridColumnConfig>? layout,
            string? sortColumn, bool? ascending)
        {
            ApplyLayout(layout, sortColumn, ascending);
        }

        private void OnResetLayoutRequested()
        {
            // Resets to the defaults built from the current columns. Passing a null sort column
            // leaves the existing sort unchanged.
            ApplyLayout(SongGridLayout.Defaults(ColumnSpecs()), null, null);
        }

        private void OnPresetLayoutRequested(string name)
        {
            // Applies the named preset built from the current columns, without touching the sort.
            ApplyLayout(SongGridLayout.Preset(name, ColumnSpecs()), null, null);
        }

        // Fills the grid menu's Tags submenu.
        private void RebuildTagsMenu(MenuFlyout gridMenu)
        {
            if (DataContext is not SongManagerViewModel vm)
            {
                return;
            }

            // Finds the submenu by its literal header "Tags". If there is no such item, nothing is
            // rebuilt.
            var tagsMenu = gridMenu.Items
                .OfType<MenuItem>()
                .FirstOrDefault(m => m.Header is string h && h == "Tags");
            if (tagsMenu is null)
            {
                return;
            }

            tagsMenu.Items.Clear();

            // state is true when every selected song has the tag (shown checked; a click removes
            // it). It is null when only some songs have it (shown with " (some)"; a click adds
            // it). It is false otherwise (a click adds it).
            foreach (var (tag, state) in vm.GetTagMenuState())
            {
                var item = new MenuItem
                {
                    Header = state is null ? tag.Name + " (some)" : tag.Name,
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = state == true,
                };
                // The id and the add/remove choice are copied into locals so that each click
                // handler captures the values for its own tag.
                var tagId = tag.Id;
                var add = state != true;
                item.Click += async (_, _) => await vm.SetTagOnSelectedAsync(tagId, add);
                tagsMenu.Items.Add(item);
            }

            if (tagsMenu.Items.Count > 0)
            {
                // A separator is added only when at least one tag item precedes it.
                tagsMenu.Items.Add(new Separator());
            }

            tagsMenu.Items.Add(new MenuItem
            {
                Header = "New tag...",
                Command = vm.NewTagForSelectedCommand,
            });
            tagsMenu.Items.Add(new MenuItem
            {
                Header = "Edit tags...",
                Command = vm.OpenTagEditorCommand,
                InputGesture = new KeyGesture(Key.T, KeyModifiers.Control),
            });
            tagsMenu.Items.Add(new MenuItem
            {
                Header = "Manage tags...",
                Command = vm.ManageTagsCommand,
            });
        }

        // Fills the Repairs menu's Presets submenu.
        private void RebuildRepairPresetsMenu(MenuFlyout repairsMenu)
        {
            if (DataContext is not SongManagerViewModel vm)
            {
                return;
            }

            var presetsMenu = repairsMenu.Items
                .OfType<MenuItem>()
                .FirstOrDefault(m => m.Header is string h && h == "Presets");
            if (presetsMenu is null)
            {
                return;
            }

            // The preset names are read once, and the same list fills both the apply items and the
            // Delete submenu.
            var names = vm.RepairPresetNames;
            presetsMenu.Items.Clear();
            foreach (var name in names)
            {
                presetsMenu.Items.Add(new MenuItem
                {
                    Header = name,
                    Command = vm.ApplyRepairPresetCommand,
                    CommandParameter = name,
                });
            }
            // A separator is added only when at least one preset is listed.
            if (names.Count > 0)
            {
                presetsMenu.Items.Add(new Separator());
            }
            presetsMenu.Items.Add(new MenuItem
            {
                Header = "Save ticked repairs as preset...",
                Command = vm.SaveRepairPresetCommand,
            });
            // The Delete submenu is always added, but it is disabled when there are no presets.
            var deleteMenu = new MenuItem
            {
                Header = "Delete",
                IsEnabled = names.Count > 0,
            };
            foreach (var name in names)
            {
                deleteMenu.Items.Add(new MenuItem
                {
                    Header = name,
                    Command = vm.DeleteRepairPresetCommand,
                    CommandParameter = name,
                });
            }
            presetsMenu.Items.Add(deleteMenu);
        }

        private void RebuildViewsMenu(MenuFlyout menu)
        {
            if (DataContext is not SongManagerViewModel vm)
            {
                return;
            }
            var names = vm.SavedViewNames;
            menu.Items.Clear();
            // "All songs" and every saved view are radio items; the one checked is whichever name
            // equals CurrentViewName.
            menu.Items.Add(new MenuItem
            {
                Header = "All songs",
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = vm.CurrentViewName == SongManagerViewModel.AllSongsViewName,
                Command = vm.ApplyAllSongsViewCommand,
            });
            foreach (var name in names)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = name,
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = vm.CurrentViewName == name,
                    Command = vm.ApplySavedViewCommand,
                    CommandParameter = name,
                });
            }
            // The separator is always added, even when there are no saved views.
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "Save as view...",
                Command = vm.SaveCurrentViewCommand,
                InputGesture = new KeyGesture(Key.S, KeyModifiers.Control | KeyModifiers.Shift),
            });
            // Rename and Delete each get one child item per saved view and are disabled when there
            // are none.
            var renameMenu = new MenuItem { Header = "Rename", IsEnabled = names.Count > 0 };
            var deleteMenu = new MenuItem { Header = "Delete", IsEnabled = names.Count > 0 };
            foreach (var name in names)
            {
                renameMenu.Items.Add(new MenuItem
                {
                    Header = name,
                    Command = vm.RenameViewCommand,
                    CommandParameter = name,
                });
                deleteMenu.Items.Add(new MenuItem
                {
                    Header = name,
                    Command = vm.DeleteViewCommand,
                    CommandParameter = name,
                });
            }
            menu.Items.Add(renameMenu);
            menu.Items.Add(deleteMenu);
        }
    }
}
