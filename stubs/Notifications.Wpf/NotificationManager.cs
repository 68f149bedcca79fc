// Ersatz für Notifications.Wpf: nur was das KontrollZentrum nutzt (NotificationManager.Show mit NotificationContent
// Title/Message/Type, NotificationType.Information). Zeigt ein kleines Hinweisfenster unten rechts über der Taskleiste;
// ein Klick darauf ruft onClick auf und schließt es, nach expirationTime schließt es sich selbst.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Notifications.Wpf
{
    public enum NotificationType
    {
        Information
    }

    public class NotificationContent
    {
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Type is kept but never read here, so all notices look alike; the library styles a notice
        /// by its type.
        /// </summary>
        public NotificationType Type { get; set; }
    }

    public class NotificationManager
    {
        /// <param name="areaName">Name eines Anzeigebereichs im Fenster; "" zeigt den Hinweis am Bildschirmrand (nur dies wird genutzt)</param>
        /// <returns>das Hinweisfenster</returns>
        public Window Show(object content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null)
        {
            // areaName is ignored: each notice gets its own window at the screen edge, even where
            // the library would show it in the named area.
            var inhalt = new StackPanel { Margin = new Thickness(12) };
            if (content is NotificationContent nc)
            {
                inhalt.Children.Add(new TextBlock { Text = nc.Title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
                inhalt.Children.Add(new TextBlock { Text = nc.Message, TextWrapping = TextWrapping.Wrap });
            }
            else
            {
                inhalt.Children.Add(new TextBlock { Text = content?.ToString(), TextWrapping = TextWrapping.Wrap });
            }

            var fenster = new Window
            {
                Content = new Border { Child = inhalt, BorderThickness = new Thickness(1), BorderBrush = SystemColors.ActiveBorderBrush },
                Width = 300,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                Background = SystemColors.InfoBrush
            };
            fenster.MouseLeftButtonUp += (s, e) =>
            {
                fenster.Close();
                onClick?.Invoke();
            };
            fenster.Loaded += (s, e) =>
            {
                Rect bereich = SystemParameters.WorkArea;
                fenster.Left = bereich.Right - fenster.ActualWidth - 8;
                fenster.Top = bereich.Bottom - fenster.ActualHeight - 8;
            };

            var ablauf = new DispatcherTimer { Interval = expirationTime ?? TimeSpan.FromSeconds(5) };
            ablauf.Tick += (s, e) =>
            {
                ablauf.Stop();
                fenster.Close();
            };
            fenster.Closed += (s, e) => ablauf.Stop();

            fenster.Show();
            ablauf.Start();
            return fenster;
        }
    }
}
