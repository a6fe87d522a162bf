using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace mibelia
{
    /// <summary>
    /// A WPF element that owns the tray icon. The icon is shown while Visibility is Visible,
    /// a right click opens the element's ContextMenu and a left double click raises MouseDoubleClick.
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        public static readonly RoutedEvent MouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            "MouseDoubleClick", RoutingStrategy.Bubble, typeof(MouseButtonEventHandler), typeof(NotifyIcon));

        private readonly Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon();

        public NotifyIcon()
        {
            _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
            _notifyIcon.Text = "MIBELIA";
            _notifyIcon.Visible = Visibility == Visibility.Visible;
            _notifyIcon.MouseClick += OnTrayMouseClick;
            _notifyIcon.MouseDoubleClick += OnTrayMouseDoubleClick;

            // Remove the icon from the tray when the window closes or the application ends
            Unloaded += (s, e) => _notifyIcon.Dispose();
            Dispatcher.ShutdownStarted += (s, e) => _notifyIcon.Dispose();
        }

        public event MouseButtonEventHandler MouseDoubleClick
        {
            add { AddHandler(MouseDoubleClickEvent, value); }
            remove { RemoveHandler(MouseDoubleClickEvent, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Visibility itself, not IsVisible: the icon must stay while the window is hidden
            if (e.Property == VisibilityProperty)
            {
                _notifyIcon.Visible = Visibility == Visibility.Visible;
            }
        }

        private void OnTrayMouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
            {
                ContextMenu.IsOpen = true;
            }
        }

        private void OnTrayMouseDoubleClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                {
                    RoutedEvent = MouseDoubleClickEvent
                });
            }
        }
    }
}
