/*
 * Connects the shell's main view model to keyboard input and gives its lists templates built in
 * code. InitializeShell takes the view model from the application's service provider, and OnLoaded
 * does nothing unless that worked. OnLoaded subscribes to the view model's property changes and
 * the window's key presses, and OnUnloaded removes both. Window keys become view model commands,
 * and the palette search box turns arrow and Enter keys into highlight moves and selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core.Utils;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalvoVo;
using RalvoVo.Services;
using RalvoVo.ViewModels;
using RalvoVo.ViewModels.Common;
using Sentry;
using System;
using System.ComponentModel;
using System.Net.Http;

namespace RalvoVo.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Each use builds a new row control tree with its own name scope, and the service provider
        /// argument is ignored.
        /// </summary>
        private static DataTemplate CreateNotificationRowTemplate()
        {
            return new DataTemplate
            {
                DataType = typeof(NotificationRow),
                Content = (Func<IServiceProvider, object>)(_ => new TemplateResult<Control>(NotificationRowTemplate.Build(), new NameScope()))
            };
        }

        /// <summary>
        /// Takes the shell view model from the application's services and gives the lists their
        /// code-built templates.
        /// </summary>
        private void InitializeShell()
        {
            // If there is no application or no service provider resource, DataContext stays unset
            // and every handler below returns early.
            if (Application.Current?.TryFindResource(typeof(IServiceProvider), out var services) == true)
                DataContext = ((IServiceProvider)services!).GetRequiredService<MainViewModel>();

            // Added to this control's DataTemplates, so it applies to any NotificationRow shown
            // anywhere inside the view.
            DataTemplates.Add(CreateNotificationRowTemplate());
            DataTemplates.Add(new FuncDataTemplate<SidebarItem>((_, _) => CreateSidebarItemButton()));
            AnnouncementBanners.ItemTemplate = CreateAnnouncementTemplate();
            PaletteList.ItemTemplate = new FuncDataTemplate<PaletteGroup>((_, _) => BuildPaletteGroupTemplate());
            ShortcutList.ItemsPanel = TwoColumnItemsPanel;
            ShortcutList.ItemTemplate = ShortcutSectionTemplate;
            LogList.ItemTemplate = new FuncDataTemplate<LogEntry>((_, _) => BuildLogEntryTemplate());
            // Subscribed on the search box itself, so its arrow and Enter keys are handled there.
            PaletteSearch.KeyDown += PaletteSearch_KeyDown;
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            if (DataContext is not MainViewModel vm) return;
            // Matched by the unsubscribe in OnUnloaded, so a reload does not double the handler.
            vm.PropertyChanged += ViewModel_PropertyChanged;
            if (TopLevel.GetTopLevel(this) is { } topLevel)
            {
                topLevel.KeyDown += TopLevel_KeyDown;
                // OnShown is called only when the view is attached to a top level.
                vm.OnShown(topLevel);
            }
        }

        protected override void OnUnloaded(RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                vm.PropertyChanged -= ViewModel_PropertyChanged;
            if (TopLevel.GetTopLevel(this) is { } topLevel)
                topLevel.KeyDown -= TopLevel_KeyDown;
            base.OnUnloaded(e);
        }

        // The shell's keys work wherever the focus is in the window, or with none.
        private void TopLevel_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Handled || DataContext is not MainViewModel vm) return;
            // The modifiers must equal Control exactly, so Ctrl+Shift+K does not open the palette.
            if (e.Key == Key.K && e.KeyModifiers == KeyModifiers.Control)
                vm.OpenPaletteCommand.Execute(null);
            else if (e.Key == Key.F1)
                vm.ShowShortcutsCommand.Execute(null);
            else if (e.Key == Key.Escape)
                vm.ClosePanelsCommand.Execute(null);
            else
                return;
            // Only matched keys reach this line, and other keys keep routing unhandled.
            e.Handled = true;
        }

        // An opened palette takes the keyboard.
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsPaletteOpen) && sender is MainViewModel { IsPaletteOpen: true })
                Dispatcher.UIThread.Post(() => PaletteSearch.Focus());
        }

        private void PaletteSearch_KeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            switch (e.Key)
            {
                case Key.Down:
                    // Down moves the highlight by +1 and Up by -1. Keys not listed, such as typed
                    // letters, stay unhandled for the text box.
                    vm.MovePaletteHighlight(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    vm.MovePaletteHighlight(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    vm.RunPaletteSelection();
                    e.Handled = true;
                    break;
            }
        }
    }
}
