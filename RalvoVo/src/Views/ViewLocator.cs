/*
 * Builds views for view models by naming convention: "ViewModel" in the type's full name becomes
 * "View", and dialog names also swap "Views" for "Controls". The view is then resolved from a new
 * dependency-injection scope. Non-dialog views are cached per view-model type along with their
 * scope, and they are reused when they can be detached from their old host. Dialog views get a
 * fresh scope that is disposed when they unload.
 */
using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.UserInterface;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RalvoVo.Views
{
    internal class ViewLocator : IDataTemplate
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;

        /// <summary>
        /// Keyed by view-model type; each entry keeps the view and the scope that created it.
        /// </summary>
        private readonly ConcurrentDictionary<Type, (Control View, IServiceScope Scope)> _viewCache;

        public ViewLocator(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
            _viewCache = new ConcurrentDictionary<Type, (Control, IServiceScope)>();
        }

        public Control Build(object? data)
        {
            if (data == null)
            {
                return new TextBlock { Text = "No object supplied" };
            }
            Type dataType = data.GetType();
            // A cached view hosted in a ContentPresenter is detached first by clearing that
            // presenter's Content, so it can be re-parented. If it still has another parent, the
            // entry is dropped and a new view is built.
            if (_viewCache.TryGetValue(dataType, out var cached))
            {
                (cached.View.GetVisualParent() as ContentPresenter)?.SetValue(ContentPresenter.ContentProperty, null);
                if (cached.View.GetVisualParent() == null)
                {
                    cached.View.DataContext = data;
                    return cached.View;
                }
                _viewCache.TryRemove(dataType, out _);
            }
            // For example, "App.ViewModels.FooViewModel" becomes "App.Views.FooView", and
            // "App.ViewModels.BarDialogViewModel" becomes "App.Controls.BarDialogView".
            string vmName = dataType.FullName!.Replace("ViewModel", "View");
            
            // Special handling for dialogs
            if (dataType.FullName.Contains("Dialog"))
            {
                vmName = vmName.Replace("Views", "Controls");
            }
            
            // Searches the view model's own assembly first, then falls back to Type.GetType.
            Type? type = dataType.Assembly.GetType(vmName) ?? Type.GetType(vmName);
            if (type == null)
            {
                return new TextBlock { Text = "View not found: " + vmName };
            }

            IServiceScope scope = _serviceScopeFactory.CreateScope();
            Control view;
            try
            {
                view = (Control)scope.ServiceProvider.GetRequiredService(type);
            }
            catch (Exception ex)
            {
                // The failed scope is disposed here, so logging uses a separate scope.
                scope.Dispose();
                
                var logger = _serviceScopeFactory.CreateScope().ServiceProvider.GetService<ILoggingService>();
                // Logged twice: the full exception as a warning and a one-line summary as an
                // error.
                logger?.Log(LogLevel.Warning, $"Opening {type.Name} failed: {ex}");
                logger?.Log(LogLevel.Error, $"Opening {type.Name} failed ({ex.GetType().Name}): {ex.Message}");

                TextBlock message = new TextBlock 
                { 
                    Text = "This page couldn't open. The error has been reported.\n\n" + ex.GetType().Name + ": " + ex.Message,
                    TextWrapping = TextWrapping.Wrap
                };
                message.Margin = new Thickness(24);
                
                return message;
            }
            view.DataContext = data;
            
            // Only non-dialog views are cached; each dialog build creates a new view and scope.
            if (!dataType.FullName.Contains("Dialog"))
            {
                _viewCache[dataType] = (view, scope);
            }
            else
            {
                view.Unloaded += delegate
                {
                    scope.Dispose();
                };
            }
            
            view.Loaded += delegate
            {
                (data as IExportableGrid)?.ChangeCurrentDataGridName();
            };

            return view;
        }

        public bool Match(object? data)
        {
            return data is ViewModelBase;
        }
    }
}
