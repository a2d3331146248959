using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using RalvoVo;
using RalvoVo.Local_Tools;
using RalvoVo.Services;
using RalvoVo.UITests;
using RalvoVo.ViewModels;
using RalvoVo.ViewModels.Common;
using Sentry;
using System;
using System.Net.Http;

namespace RalvoVo.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Template applies only to items whose type matches NotificationRow; other items in the
        /// list fall through to other templates.
        /// </summary>
        private static DataTemplate CreateNotificationRowTemplate()
        {
            // The factory runs for each row built, so every notification gets its own controls;
            // the service provider argument is ignored.
            return new DataTemplate
            {
                DataType = typeof(NotificationRow),
                Content = (Func<IServiceProvider, object>)(_ => BuildNotificationRow())
            };
        }
    }
}
