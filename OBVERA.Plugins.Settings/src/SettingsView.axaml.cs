using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace OBVERA.Plugins.Settings
{
    /// <summary>
    /// Code-behind for the Settings plugin page.
    ///
    /// PURE UI WIRING. Section show/hide follows the ViewModel's notifications:
    /// visibility is recomputed whenever the selected section or the search
    /// text changes. No business logic lives here.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        private SettingsViewModel? _vm;

        public SettingsView()
        {
            InitializeComponent();
            // Rows are TemplatedControls: without their theme they draw nothing.
            Resources[typeof(SettingRow)] = CreateSettingRowTheme();
            // The item templates are built in code (SettingsView.RowThemeAndNavItem, .ListTemplates and .PluginSections).
            NavList.ItemTemplate = new FuncDataTemplate<SettingsNavItem>((_, _) => CreateNavItem());
            NotificationList.ItemTemplate = NotificationKindTemplate;
            InstalledPluginList.ItemTemplate = InstalledPluginTemplate;
            ScanFolderList.ItemTemplate = ScanFolderTemplate;
            WatchedFolderList.ItemTemplate = ExcludedPathTemplate;
            PluginSectionList.ItemTemplate = SectionTemplate;
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);

            // Detach from the previous ViewModel first, or a replaced one would keep refiltering
            // this view and a re-set one would raise each change twice.
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmChanged;
            }

            _vm = DataContext as SettingsViewModel;

            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmChanged;
            }

            // A null or non-SettingsViewModel DataContext leaves _vm null, and ApplyFilter then
            // returns without touching visibility.
            ApplyFilter();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Optional plugin sections mount asynchronously after this view
            // attaches; refilter once the tree has settled so rows contributed
            // later are captured instead of being locked at full visibility.
            Dispatcher.UIThread.Post(ApplyFilter, DispatcherPriority.Loaded);
        }

        private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other ViewModel properties never trigger a refilter.
            if (e.PropertyName == nameof(SettingsViewModel.SearchText) ||
                e.PropertyName == nameof(SettingsViewModel.SelectedSectionId))
            {
                ApplyFilter();

                // Only a section change resets the scroll; typing in the search box keeps the
                // user's position.
                if (e.PropertyName == nameof(SettingsViewModel.SelectedSectionId))
                {
                    // A fresh section starts at the top of its content.
                    ContentScroll.Offset = new Vector(0, 0);
                }
            }
        }

        // Every section panel, in document order. They are enumerated from the
        // logical tree instead of being hard-named controls, so contributed
        // (plugin) rows are filtered exactly like the built-in ones.
        internal IEnumerable<StackPanel> SectionPanels =>
            Sections.GetLogicalDescendants().OfType<StackPanel>().Where(p => p.Classes.Contains("section"));

        internal void ApplyFilter()
        {
            if (_vm == null) { return; }

            string search = _vm.SearchText;

            if (!_vm.IsSearching)
            {
                foreach (StackPanel section in SectionPanels)
                {
                    // Equals(object, object) compares the boxed tag with the id by value, and a
                    // null tag with a null id counts as equal.
                    section.IsVisible = Equals(section.Tag, _vm.SelectedSectionId);

                    // Search may have hidden cards and rows, so every one is reset to visible when
                    // search ends.
                    foreach (Border card in Cards(section))
                    {
                        card.IsVisible = true;
                    }

                    foreach (SettingRow row in section.GetLogicalDescendants().OfType<SettingRow>())
                    {
                        row.IsVisible = true;
                    }
                }

                NoMatches.IsVisible = false;
                return;
            }

            // Searching ignores the section filter so a query spans the whole
            // page. Every section panel has to be live before matching, though:
            // an ancestor's IsVisible also gates its descendants, so a row
            // hidden here could not later re-show when its parent comes back.
            foreach (StackPanel section in SectionPanels)
            {
                section.IsVisible = true;
            }

            // Lay the page out again after the visibility flip, before matching.
            UpdateLayout();

            bool anyMatch = false;

            foreach (StackPanel section in SectionPanels)
            {
                // Match the section title from its nav entry, not the tag:
                // the tag is an id, not display text.
                string? title = _vm.NavItems.FirstOrDefault(n => Equals(n.Id, section.Tag))?.Title;
                bool sectionTitleMatches = SettingsSearch.Matches(search, title);
                bool anyRowShown = false;

                foreach (Border card in Cards(section))
                {
                    // Materialised once because the list is both counted and walked.
                    var rows = card.GetLogicalDescendants().OfType<SettingRow>().ToList();

                    bool cardVisible;

                    if (rows.Count == 0)
                    {
                        // A card with no rows (the App Info card) is a display-
                        // only block: it matches on the section's lead copy.
                        string? heading = section.GetLogicalDescendants()
                            .OfType<TextBlock>()
                            .FirstOrDefault(t => t.Classes.Contains("lead"))?.Text;

                        cardVisible = sectionTitleMatches ||
                                      SettingsSearch.Matches(search, title, heading);
                    }
                    else
                    {
                        cardVisible = false;

                        if (sectionTitleMatches)
                        {
                            // A section whose *name* matches still shows every
                            // setting it holds - rows only filter by their own
                            // copy, so a query like "control" must produce the
                            // Control section's settings, not just its card.
                            foreach (SettingRow row in rows)
                            {
                                row.IsVisible = true;
                                // The card only counts as shown if some row is actually drawn, not
                                // just flagged visible while a container inside the card stays
                                // hidden.
                                cardVisible |= ShownWithin(row, card);
                            }
                        }
                        else
                        {
                            foreach (SettingRow row in rows)
                            {
                                bool match = row.Matches(search);
                                row.IsVisible = match;
                                // A matching row that sits under a hidden container inside the
                                // card does not make the card visible.
                                cardVisible |= match && ShownWithin(row, card);
                            }
                        }
                    }

                    card.IsVisible = cardVisible;
                    anyRowShown |= cardVisible;
                }

                // A section with no cards, or none shown, is hidden while searching.
                section.IsVisible = anyRowShown;
                anyMatch |= anyRowShown;
            }

            // Also shown when there are no section panels at all.
            NoMatches.IsVisible = !anyMatch;
        }

        // True when a row would actually be drawn: the row and every control
        // between it and the card must be visible.
        private static bool ShownWithin(Control row, Control card)
        {
            // The walk stops at the card or at a parent that is not a Control; if the card is not
            // an ancestor, it continues up to the root.
            for (Control? node = row; node != null && node != card; node = node.GetLogicalParent() as Control)
            {
                if (!node.IsVisible) { return false; }
            }

            return true;
        }

        private static IEnumerable<Border> Cards(StackPanel section)
        {
            return section.GetLogicalDescendants().OfType<Border>().Where(b => b.Classes.Contains("card"));
        }
    }
}
