using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;
using System;

namespace OBVERA.UserInterface.Controls
{
    public partial class ConfirmDialog : BaseDialog<bool>
    {
        public string Message
        {
            get;
            set;
        } = string.Empty;

        public string? Detail { get; set; }
        public string? Title { get; set; }
        public string PositiveText { get; set; } = "Yes";
        public string NegativeText { get; set; } = "No";
        public bool IsDestructive { get; set; } = false;
        public bool HideNegative { get; set; } = false;
        public string? LinkText { get; set; }
        public Action? LinkAction { get; set; }

        public ConfirmDialog()
        {
            InitializeComponent();

            Loaded += OnLoaded;

            // Register on the tunneling ("Preview") phase so Enter is intercepted
            // before a focused Button's own default Click handling can steal the
            // key event.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    // Enter answers with the default button, whichever button has focus: the
                    // positive one, or the negative one for a destructive action.
                    Close(!IsDestructive);
                }
            }, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Every property is read once here, so it must be set before the dialog loads. Changes
        /// made after loading do not reach the controls.
        /// </summary>
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            MessageText.Text = Message;

            // A null, empty or whitespace-only title keeps the title hidden.
            if (!string.IsNullOrWhiteSpace(Title))
            {
                TitleText.Text = Title;
                TitleText.IsVisible = true;
            }

            if (!string.IsNullOrWhiteSpace(Detail))
            {
                // Zero-width space after each slash/backslash so the text control
                // can wrap at paths without splitting them in half.
                var zwsp = char.ConvertFromUtf32(0x200B);
                // The inserted zero-width spaces stay in the text. Copying the selected detail
                // therefore copies them along with the path.
                DetailText.Text = Detail.Replace("\\", "\\" + zwsp).Replace("/", "/" + zwsp);
                DetailBorder.IsVisible = true;
            }

            PositiveButton.Content = PositiveText;
            NegativeButton.Content = NegativeText;
            NegativeButton.IsVisible = !HideNegative;

            if (!string.IsNullOrWhiteSpace(LinkText))
            {
                LinkButton.Content = LinkText;
                LinkButton.IsVisible = true;
            }

            // Give focus to the action the user is most likely to want.
            if (IsDestructive)
            {
                PositiveButton.IsDefault = false;
                // "accent" is the class set in the XAML. "Danger" takes effect only if a style
                // with that class name exists.
                PositiveButton.Classes.Remove("accent");
                PositiveButton.Classes.Add("Danger");
                NegativeButton.IsDefault = true;
                NegativeButton.Focus();
            }
            else
            {
                PositiveButton.Focus();
            }
        }

        /// <summary>
        /// The link does not close the dialog. With no LinkAction, clicking it does nothing.
        /// </summary>
        public void LinkClicked(object? sender, RoutedEventArgs e) => LinkAction?.Invoke();
        public void PositiveClicked(object? sender, RoutedEventArgs e) => Close(true);
        public void NegativeClicked(object? sender, RoutedEventArgs e) => Close(false);
    }
}
