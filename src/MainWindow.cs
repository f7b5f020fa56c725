/*
 * Builds the main editor window in code and keeps one CardData instance in step with it. Text
 * boxes, check boxes and row buttons write straight into that data and then call Later, which
 * restarts a 250 ms timer. When the timer fires, the preview is rebuilt with Card.Build and the
 * data is written to a tab-separated text file in the user's Personal folder. The constructor
 * loads that file before building the controls, so the boxes start with saved values; on first run
 * the Loaded handler fills the specs by hardware detection instead. The export actions render the
 * same data with Card.Render, either to a PNG file or to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
namespace QuareDex.RigCard
{
    public class MainWindow : Window
    {
        // ── VALSARIX colours
        static readonly Brush Bg      = B("#202020");
        static readonly Brush CardBg  = B("#2C2C2C");
        static readonly Brush Accent  = B("#E03030");
        static readonly Brush Good    = B("#2ECC71");
        static readonly Brush Dim     = B("#9A9A9A");
        static readonly Brush Field   = B("#151515");
        /// <summary>
        /// Parses a hex colour string into a solid brush and freezes it, so the shared static
        /// brushes are immutable and can be reused by every control without change tracking.
        /// </summary>
        private static Brush B(string h)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(h);
            b.Freeze(); 
            return b;
        }
        public const string Version = "v1.1";
        private const string DiscordUrl = "https://discord.gg/example";
        /// <summary>
        /// Created in BuildUi, and both the Loaded handler and the update button call its
        /// CheckAsync, so it must exist before the window loads.
        /// </summary>
        private Valsarix.Updater.DirtyUpdateBanner updateBanner;
        /// <summary>
        /// A per-user folder under the Personal special folder that holds the save file and the
        /// copied background photo.
        /// </summary>
        string DataDir  { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QuareDex Rig Card"); } }
        string SaveFile { get { return Path.Combine(DataDir, "card.txt"); } }

        /// <summary>
        /// The single card model that every control edits; Load fills it before the UI reads from
        /// it, and Save, Redraw and both export actions read it.
        /// </summary>
        readonly CardData data = new CardData();
        /// <summary>
        /// Debounce timer: Later restarts it on every edit, so the redraw and save run once, 250 ms
        /// after the last change, rather than on every keystroke.
        /// </summary>
        readonly DispatcherTimer redraw = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        TextBox titleBox, subBox;
        TextBlock photoName, status;
        StackPanel rowsPanel;
        Border preview;

        public MainWindow()
        {
           
                Title = "QuareDex Rig Card " + Version + " · by VALSARIX"; Width = 1360; Height = 820; MinWidth = 1000; MinHeight = 600;
                Background = Bg; Foreground = Brushes.White; FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
                try
                {
                    var ico = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
                    if (ico != null) Icon = System.Windows.Media.Imaging.BitmapFrame.Create(ico);
                }
                catch { }
                // Finish any update left over from last time (delete the old copy, drop the leftovers).
                Valsarix.Updater.DirtyUpdate.CleanupAfterUpdate();
                // The tick stops the timer first, so it fires only once until the next call to
                // Later.
                redraw.Tick += (s, e) => { redraw.Stop(); Redraw(); Save(); };
                // Load must run before BuildUi because the title and subtitle boxes are created
                // with the current data values; loading afterwards would leave them empty.
                bool had = Load();
                Content = BuildUi();
                Loaded += async (s, e) =>
                {
                    // With no save file, the default title is set through the box so its
                    // TextChanged handler writes data.Title, and then detection replaces the specs
                    // wholesale; with a save file, the rows and preview are drawn from the loaded
                    // data.
                    if (!had) { titleBox.Text = Environment.UserName + "'s Rig"; await Rescan(false); }
                    else { RenderRows(); Redraw(); SetStatus("Loaded your card. \"Rescan hardware\" picks up new gear.", null); }
                    await updateBanner.CheckAsync(false);
                };
            
        }

        private static void Open(string url)
        {
            // Shell execution hands the URL to the system's default handler, and any launch error
            // is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ===================== UI =====================
        UIElement BuildUi()
        {
            // Root layout returned as the window content. DockPanel docks children in the order
            // they are added, and with LastChildFill on by default, the grid added last takes
            // whatever space the header, banner and status line leave.
            var root = new DockPanel { Margin = new Thickness(14) };

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var headerBtns = new StackPanel { Orientation = Orientation.Horizontal };
            var discord = Btn("Join the VALSARIX Discord", delegate { Open(DiscordUrl); });
            discord.Background = B("#5865F2"); discord.BorderBrush = B("#7983F5");
            discord.FontWeight = FontWeights.SemiBold;
            discord.ToolTip = "Help, updates, new tools and dashes – https://discord.gg/example";
            headerBtns.Children.Add(discord);
            headerBtns.Children.Add(Btn("Check for updates", async delegate { await updateBanner.CheckAsync(true); }));
            // The buttons are added before the titles so they claim the right edge and the titles
            // fill the remaining width.
            DockPanel.SetDock(headerBtns, Dock.Right);
            header.Children.Add(headerBtns);
            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = "Rig Card  " + Version + "  ·  by VALSARIX", FontSize = 20, FontWeight = FontWeights.Bold });
            titles.Children.Add(new TextBlock { Text = "Reads your PC and sim gear, you fill in the rest, then share it as an image.", Foreground = Dim });
            header.Children.Add(titles);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // Update available? Banner sits between the header and the rest.
            updateBanner = new Valsarix.Updater.DirtyUpdateBanner("rig-card", "Rig Card");
            DockPanel.SetDock(updateBanner, Dock.Top);
            root.Children.Add(updateBanner);

            status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Foreground = Dim, TextWrapping = TextWrapping.Wrap };
            // Docked at the bottom before the grid is added, so the status line keeps its own row
            // and the grid fills the space between it and the banner.
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);

            var grid = new Grid();
            // A fixed 470-pixel editing column, then a 12-pixel gap, then the preview column,
            // which takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---- left: editing
            var left = new StackPanel();
            left.Children.Add(Label("Title"));
            titleBox = Box(data.Title, delegate(string v) { data.Title = v; });
            left.Children.Add(titleBox);

            left.Children.Add(Label("Subtitle (optional – team, league, Discord name…)"));
            subBox = Box(data.Subtitle, delegate(string v) { data.Subtitle = v; });
            left.Children.Add(subBox);

            left.Children.Add(Label("Background photo (optional – without one you get the VALSARIX dark/red style)"));
            var photoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var pick = Btn("Choose photo…", delegate { ChoosePhoto(); });
            pick.Margin = new Thickness(0);
            photoRow.Children.Add(pick);
            // An empty path is what UpdatePhotoName and the save file treat as no photo.
            photoRow.Children.Add(Btn("Remove", delegate { data.PhotoPath = ""; UpdatePhotoName(); Later(); }));
            photoName = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                                        Foreground = Dim, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 };
            photoRow.Children.Add(photoName);
            left.Children.Add(photoRow);
            // Called here, after photoName exists, so the label shows the loaded photo's file name
            // from the start.
            UpdatePhotoName();

            var specsHead = new DockPanel { Margin = new Thickness(0, 14, 0, 4) };
            Button rescan = Btn("Rescan hardware", async delegate { await Rescan(true); });
            DockPanel.SetDock(rescan, Dock.Right);
            specsHead.Children.Add(rescan);
            specsHead.Children.Add(new TextBlock { Text = "Specs", FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(specsHead);
            left.Children.Add(new TextBlock { Text = "Tick what goes on the card. Edit any name – e.g. add your cockpit, seat or the real model of your base. \"PC\" puts it in the right column.", Foreground = Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });

            rowsPanel = new StackPanel();
            left.Children.Add(rowsPanel);

            // The new line has an empty label and value; the rows are rebuilt so it gets its own
            // controls and handlers.
            var add = Btn("+ Add a line", delegate { data.Specs.Add(new Spec { Label = "", Value = "" }); RenderRows(); Later(); });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new Thickness(0, 6, 0, 0);
            left.Children.Add(add);

            var leftBox = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var leftCard = CardBox(leftBox);
            Grid.SetColumn(leftCard, 0);
            grid.Children.Add(leftCard);

            // ---- right: preview + export
            var right = new DockPanel();
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var png = Btn("Save PNG…", delegate { SavePng(); });
            png.Margin = new Thickness(0);
            png.Background = Accent; png.BorderBrush = B("#FF6060"); png.FontWeight = FontWeights.SemiBold;
            actions.Children.Add(png);
            actions.Children.Add(Btn("Copy image (paste into Discord)", delegate { CopyImage(); }));
            DockPanel.SetDock(actions, Dock.Bottom);
            right.Children.Add(actions);

            var heading = new TextBlock { Text = "Preview  (1600 × 900)", FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(heading, Dock.Top);
            right.Children.Add(heading);

            // The card, scaled to fit the column.
            preview = new Border { Background = Brushes.Black };
            // A Viewbox with Uniform stretch scales the full-size card down to the column while
            // keeping its aspect ratio.
            right.Children.Add(new Viewbox { Child = preview, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top });

            var rightCard = CardBox(right);
            Grid.SetColumn(rightCard, 2);
            grid.Children.Add(rightCard);

            root.Children.Add(grid);
            return root;
        }

        /// <summary>
        /// Rebuilds every spec row from scratch. Callers run it after any change to the list itself
        /// (add, delete, rescan, load), because each row is wired to one Spec object.
        /// </summary>
        void RenderRows()
        {
            rowsPanel.Children.Clear();
            foreach (var s in data.Specs.ToList())
            {
                // Each row's handlers capture their own Spec s, so edits go straight into that
                // object.
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // Column widths for the tick, label, value, PC box and delete button; -1 marks the
                // value column, which becomes a star column taking the remaining width.
                foreach (double wd in new double[] { 24, 108, -1, 46, 26 })
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = wd < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(wd) });

                var show = new CheckBox { IsChecked = s.Show, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Show on the card" };
                show.Checked += delegate(object o, RoutedEventArgs e) { s.Show = true; Later(); };
                show.Unchecked += delegate(object o, RoutedEventArgs e) { s.Show = false; Later(); };

                // Any edit to the label or value clears Auto, marking the line as the user's own
                // so a rescan that keeps edits preserves it.
                var lab = Box(s.Label, delegate(string v) { s.Label = v; s.Auto = false; });
                lab.Margin = new Thickness(0, 0, 4, 0);
                lab.FontWeight = FontWeights.SemiBold;

                // Ticking the box from code raises its Checked event, which sets s.Show and
                // schedules a redraw; clearing the value never unticks it.
                var val = Box(s.Value, delegate(string v) { s.Value = v; s.Auto = false;
                    // typing a value means you want it on the card; an empty box means leave it out
                    if (v.Trim() != "") { if (!show.IsChecked.GetValueOrDefault()) show.IsChecked = true; }
                });
                val.ToolTip = s.Value;
                // Column assignment lives in the "PC" box, not in ticking the row.
                var pc = new CheckBox { Content = "PC", IsChecked = s.Pc, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Put in the right column" };
                pc.Checked += delegate(object o, RoutedEventArgs e) { s.Pc = true; Later(); };
                pc.Unchecked += delegate(object o, RoutedEventArgs e) { s.Pc = false; Later(); };

                var del = new Button { Content = "✕", Background = Brushes.Transparent, Foreground = Dim, BorderThickness = new Thickness(0), ToolTip = "Remove this line" };
                // Removing by reference takes out exactly this Spec even if another line has the
                // same label and value; the rows are then rebuilt.
                del.Click += delegate { data.Specs.Remove(s); RenderRows(); Later(); };

                Grid.SetColumn(show, 0); Grid.SetColumn(lab, 1); Grid.SetColumn(val, 2);
                Grid.SetColumn(pc, 3); Grid.SetColumn(del, 4);
                row.Children.Add(show); row.Children.Add(lab); row.Children.Add(val); row.Children.Add(pc); row.Children.Add(del);
                rowsPanel.Children.Add(row);
            }
        }

        // ===================== actions =====================
        async System.Threading.Tasks.Task Rescan(bool keepEdits)
        {
            SetStatus("Reading your hardware…", null);
            List<Spec> found = null;
            // Detection runs on a worker thread so the window stays responsive, and the await
            // resumes on the UI thread before the data and controls are touched.
            await System.Threading.Tasks.Task.Run(delegate { found = Detect.All(); });
            // With keepEdits false, as on first run, the detected lines replace the list outright.
            if (!keepEdits) data.Specs = found;
            else
            {
                // Merge example: detected [CPU, Wheel] and current lines [user-edited "wheel",
                // user-added "Seat", auto GPU] give fresh = [wheel, Seat]. CPU is taken as
                // detected, "wheel" matches Wheel case-insensitively and replaces it, and Seat is
                // appended at the end. The untouched auto GPU line is dropped because it wasn't
                // detected again.
                var fresh = data.Specs.Where(s => !s.Auto).ToList();   // keep lines you added yourself
                var merged = new List<Spec>();
                foreach (var f in found)
                {
                    var same = fresh.FirstOrDefault(s => string.Equals(s.Label, f.Label, StringComparison.OrdinalIgnoreCase));
                    if (same != null) { merged.Add(same); fresh.Remove(same); } else merged.Add(f);
                }
                merged.AddRange(fresh);
                data.Specs = merged;
            }
            // Redraw and Save are called directly rather than through Later, so the result shows
            // and is stored at once.
            RenderRows(); Redraw(); Save();
            // The count covers only detected lines that are marked Auto and not Pc.
            SetStatus("Found " + found.Count(s => s.Auto && !s.Pc) + " kind(s) of sim gear plus your PC parts. Fix any names that look off – Windows only knows what each device calls itself.", Good);
        }

        void ChoosePhoto()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp|All files|*.*", Title = "Pick a photo of your rig" };
            if (dlg.ShowDialog(this) != true) return;
            // The file is opened through Card.LoadPhoto first, and a null result counts as
            // unreadable, so nothing is copied or saved for it.
            if (Card.LoadPhoto(dlg.FileName) == null) { SetStatus("Couldn't open that image.", Accent); return; }
            // copy it next to our own data so the card still works if the original is moved or deleted
            try
            {
                // If creating the folder or copying fails, the catch falls back to pointing at the
                // chosen file where it is.
                Directory.CreateDirectory(DataDir);
                var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                var dest = Path.Combine(DataDir, "photo" + ext);
                // Every earlier photo.* file is removed first, so a new photo with a different
                // extension doesn't leave the old one behind; a failed delete of any one file is
                // ignored. The chosen file itself is kept when it already sits there.
                var src = Path.GetFullPath(dlg.FileName);
                foreach (var old in Directory.GetFiles(DataDir, "photo.*")) { if (!string.Equals(Path.GetFullPath(old), src, StringComparison.OrdinalIgnoreCase)) try { File.Delete(old); } catch { } }
                if (!string.Equals(Path.GetFullPath(dest), src, StringComparison.OrdinalIgnoreCase)) File.Copy(src, dest, true);
                data.PhotoPath = dest;
            }
            catch { data.PhotoPath = dlg.FileName; }
            UpdatePhotoName(); Redraw(); Save();
        }

        void SavePng()
        {
            // The default file name comes from the title, or rig-card when the title is empty; for
            // example, the title "My Rig: v2" gives "My Rig- v2.png" because ':' is not allowed in
            // file names.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PNG image|*.png", FileName = Safe(data.Title == "" ? "rig-card" : data.Title) + ".png" };
            if (dlg.ShowDialog(this) != true) return;
            // Renders afresh from the current data rather than reusing the on-screen preview; any
            // render or write error is shown in the status line.
            try { Card.SavePng(Card.Render(data), dlg.FileName); SetStatus("Saved " + dlg.FileName, Good); }
            catch (Exception ex) { SetStatus("Couldn't save: " + ex.Message, Accent); }
        }

        void CopyImage()
        {
            try
            {
                var bmp = Card.Render(data);
                var d = new DataObject();
                // The bitmap is set in the standard image format and also as a PNG stream under
                // the "PNG" format name, so a target can pick whichever it reads.
                d.SetImage(bmp);
                // Discord prefers a PNG on the clipboard – add one too
                var ms = new MemoryStream();
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); enc.Save(ms); ms.Position = 0;
                d.SetData("PNG", ms);
                // Passing true keeps the data on the clipboard after the program exits.
                Clipboard.SetDataObject(d, true);
                SetStatus("Copied – paste it straight into Discord with Ctrl+V.", Good);
            }
            catch (Exception ex) { SetStatus("Couldn't copy: " + ex.Message, Accent); }
        }

        /// <summary>
        /// Each call pushes the pending redraw and save back by a full 250 ms.
        /// </summary>
        void Later() { redraw.Stop(); redraw.Start(); }
        void Redraw()
        {
            // Build errors are caught and reported in the status line, leaving the previous
            // preview in place.
            try { preview.Child = Card.Build(data); }
            catch (Exception ex) { SetStatus("Preview failed: " + ex.Message, Accent); }
        }
        /// <summary>
        /// The null check covers calls made before BuildUi creates the label.
        /// </summary>
        void UpdatePhotoName() { if (photoName != null) photoName.Text = data.PhotoPath == "" ? "No photo" : Path.GetFileName(data.PhotoPath); }
        /// <summary>
        /// A null colour falls back to the dim grey.
        /// </summary>
        void SetStatus(string t, Brush fg = null) { status.Text = t; status.Foreground = fg ?? Dim; }

        /// <summary>
        /// Replaces each character Windows forbids in file names with '-' and trims the ends.
        /// </summary>
        static string Safe(string s) { foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '-'); return s.Trim(); }

        // ===================== small UI helpers =====================
        TextBox Box(string text, Action<string> set)
        {
            // The initial text is set in the initializer, before TextChanged is hooked up, so
            // creating a box never calls set, clears Auto or schedules a redraw.
            var tb = new TextBox { Text = text, Background = Field, Foreground = Brushes.White,
                                   BorderBrush = B("#3A3A3A"), Padding = new Thickness(4, 3, 4, 3),
                                   CaretBrush = Brushes.White };
            // Every change copies the whole text into the model through set and then debounces the
            // redraw and save.
            tb.TextChanged += delegate { set(tb.Text); Later(); };
            return tb;
        }
        static TextBlock Label(string t) { return new TextBlock { Text = t, Foreground = Dim, Margin = new Thickness(0, 8, 0, 2), TextWrapping = TextWrapping.Wrap }; }
        /// <summary>
        /// Every button gets a 6-pixel left margin for spacing in horizontal rows; callers set it
        /// to zero for the first button in a row.
        /// </summary>
        static Button Btn(string t, RoutedEventHandler h)
        {
            var b = new Button { Content = t, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5),
                                 Background = B("#3A3A3A"), Foreground = Brushes.White, BorderBrush = B("#555555") };
            b.Click += h; return b;
        }
        static Border CardBox(UIElement c)
        {
            return new Border { Background = CardBg, CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Child = c };
        }

        // ===================== save / load =====================
        bool Load()
        {
            try
            {
                // Returns false when there is no save file, or on any read error, which tells the
                // Loaded handler to detect hardware instead.
                if (!File.Exists(SaveFile)) return false;
                // The specs are cleared only once a save file exists, so the saved lines replace
                // whatever the list held instead of adding to it.
                data.Specs.Clear();
                foreach (var line in File.ReadAllLines(SaveFile))
                {
                    // Each line is a tag followed by tab-separated fields; for example,
                    // "spec\t1\t0\t1\tCPU\t8 cores" gives Show true, Pc false, Auto true, label
                    // CPU and value 8 cores. Unknown tags, and spec lines with fewer than six
                    // fields, are skipped.
                    var f = line.Split('\t');
                    if (f[0] == "title" && f.Length > 1) data.Title = f[1];
                    else if (f[0] == "subtitle" && f.Length > 1) data.Subtitle = f[1];
                    else if (f[0] == "photo" && f.Length > 1) data.PhotoPath = f[1];
                    else if (f[0] == "spec" && f.Length >= 6) data.Specs.Add(new Spec { Show = f[1] == "1", Pc = f[2] == "1", Auto = f[3] == "1", Label = f[4], Value = f[5] });
                }
                return true;
            }
            catch { return false; }
        }

        void Save()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // Tabs and line breaks inside values become spaces, because a tab would shift the
                // fields and a line break would split a record when Load reads it back; null
                // becomes empty.
                Func<string, string> clean = delegate(string x) { return (x ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); };
                var lines = new List<string> { "title\t" + clean(data.Title), "subtitle\t" + clean(data.Subtitle), "photo\t" + clean(data.PhotoPath) };
                // Flags are written as 1 or 0 in the order Show, Pc, Auto, which Load reads back
                // by position.
                lines.AddRange(data.Specs.Select(s => "spec\t" + (s.Show ? "1" : "0") + "\t" + (s.Pc ? "1" : "0") + "\t" + (s.Auto ? "1" : "0") + "\t" + clean(s.Label) + "\t" + clean(s.Value)));
                // The whole file is rewritten each time, and write errors are ignored so editing
                // carries on.
                File.WriteAllLines(SaveFile, lines);
            }
            catch { }
        }
    }
}
