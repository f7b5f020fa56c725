/*
 * Self-update. The feed is one plain text file per app at Feed + appId + ".txt": its first line is
 * the newest version ("v1.2" or "1.2"), its second the address of the new exe. DirtyUpdate reads
 * the feed and swaps the exe in place, with no WPF in it; DirtyUpdateBanner is the strip that
 * MainWindow docks under its header, collapsed until a newer version turns up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valsarix.Updater
{
    public static class DirtyUpdate
    {
        /// <summary>
        /// Base address of the feed; the app id and ".txt" are appended to it.
        /// </summary>
        public static string Feed = "https://community.example/updates/";

        public class Release
        {
            public string Version, Url;
        }

        /// <summary>
        /// Returns the feed's release when its version is newer than current (by default the
        /// running program's), or null when it is not. An unreachable feed, or one without a
        /// version and an absolute address, throws.
        /// </summary>
        public static Release Check(string appId, Version current = null)
        {
            string text;
            using (var web = new WebClient()) text = web.DownloadString(Feed + appId + ".txt");
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) throw new FormatException("The update feed has no version and address.");
            var version = lines[0].Trim();
            var url = new Uri(lines[1].Trim(), UriKind.Absolute).AbsoluteUri;
            current = current ?? Assembly.GetEntryAssembly().GetName().Version;
            return Version.Parse(version.TrimStart('v', 'V')) > current ? new Release { Version = version, Url = url } : null;
        }

        internal static string RunningExe() { return Assembly.GetEntryAssembly().Location; }

        /// <summary>
        /// Downloads url beside the exe as exe.new, renames the exe (running or not, Windows
        /// allows it) to exe.old and moves the new one into its place.
        /// </summary>
        public static void Install(string url, string exePath = null)
        {
            exePath = exePath ?? RunningExe();
            using (var web = new WebClient()) web.DownloadFile(url, exePath + ".new");
            File.Delete(exePath + ".old");
            File.Move(exePath, exePath + ".old");
            File.Move(exePath + ".new", exePath);
        }

        /// <summary>
        /// Deletes the .old copy of the last update and a .new left by a broken download; errors
        /// are ignored, as the old copy may still be running.
        /// </summary>
        public static void CleanupAfterUpdate(string exePath = null)
        {
            try
            {
                exePath = exePath ?? RunningExe();
                foreach (var f in new[] { exePath + ".old", exePath + ".new" }) { try { File.Delete(f); } catch { } }
            }
            catch { }
        }
    }

    public class DirtyUpdateBanner : Border
    {
        readonly string appId, appName;
        readonly TextBlock text = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        string url;

        public DirtyUpdateBanner(string appId, string appName)
        {
            this.appId = appId; this.appName = appName;
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x28));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
            BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(6);
            Padding = new Thickness(12, 6, 6, 6); Margin = new Thickness(0, 0, 0, 10);
            var now = new Button { Content = "Update now", Padding = new Thickness(12, 5, 12, 5), Foreground = Brushes.White,
                                   Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)) };
            now.Click += async delegate
            {
                now.IsEnabled = false;
                try
                {
                    await Task.Run(delegate { DirtyUpdate.Install(url); });
                    Process.Start(DirtyUpdate.RunningExe());
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    now.IsEnabled = true;
                    MessageBox.Show("Couldn't update: " + ex.Message, appName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            var row = new DockPanel();
            DockPanel.SetDock(now, Dock.Right);
            row.Children.Add(now);
            row.Children.Add(text);
            Child = row;
        }

        /// <summary>
        /// Shows the banner when the feed has a newer version. Only a manual check (from the
        /// button) tells the user that they are up to date or why the check failed.
        /// </summary>
        public async Task CheckAsync(bool manual)
        {
            DirtyUpdate.Release release;
            try { release = await Task.Run(() => DirtyUpdate.Check(appId)); }
            catch (Exception ex)
            {
                if (manual) MessageBox.Show("Couldn't check for updates: " + ex.Message, appName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (release == null)
            {
                if (manual) MessageBox.Show(appName + " is up to date.", appName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            url = release.Url;
            text.Text = appName + " " + release.Version + " is available";
            Visibility = Visibility.Visible;
        }
    }
}
