/*
 * Turns a CardData into a fixed 1600×900 card. Build assembles a WPF element tree in code, Render
 * lays it out off-screen and rasterises it, and SavePng writes the bitmap to disk, so callers run
 * Render and then SavePng. Build picks one of two backgrounds depending on whether LoadPhoto
 * yields an image, and the same choice also narrows the title and the spec columns. Spec rows are
 * split into gear and PC lists that fill up to two columns, sharing one font size chosen from the
 * longer list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace QuareDex.RigCard
{
    /// <summary>
    /// The card model that MainWindow edits, saves and loads and Card draws; an empty Title,
    /// Subtitle or PhotoPath means none.
    /// </summary>
    public class CardData
    {
        public string Title = "";
        public string Subtitle = "";
        public string PhotoPath = "";
        public List<Spec> Specs = new List<Spec>();
    }

    public static class Card
    {
        /// <summary>
        /// Card size in device-independent units; Render uses 96 DPI, so these are also the PNG's
        /// pixel dimensions.
        /// </summary>
        public const int W = 1600, H = 900;
        static readonly Color Red = Color.FromRgb(0xE0, 0x30, 0x30);
        static readonly FontFamily Head = new FontFamily("Bahnschrift, Segoe UI");
        static readonly FontFamily Body = new FontFamily("Segoe UI");

        /// <summary>
        /// Frozen brushes are immutable and cheaper to render; Solid(a, c) keeps c's RGB and
        /// replaces only its alpha.
        /// </summary>
        static Brush Solid(Color c) { var s = new SolidColorBrush(c); s.Freeze(); return s; }
        static Brush Solid(byte a, Color c) { return Solid(Color.FromArgb(a, c.R, c.G, c.B)); }

        public static BitmapImage LoadPhoto(string path)
        {
            // Returns null when the path is empty, missing or fails to decode; Build treats null
            // as no photo and draws the stripe background instead.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad decodes the whole file during EndInit so the file is not held open
                // afterwards; DecodePixelWidth 2400 caps the decoded size while still exceeding
                // the 1600-wide card.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                b.DecodePixelWidth = 2400;
                b.UriSource = new Uri(System.IO.Path.GetFullPath(path));
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        public static FrameworkElement Build(CardData d)
        {
            // ClipToBounds keeps the UniformToFill photo and the slanted stripes from drawing past
            // 1600×900.
            var root = new Grid { Width = W, Height = H, ClipToBounds = true, Background = Solid(Color.FromRgb(0x12, 0x12, 0x12)) };
            var photo = LoadPhoto(d.PhotoPath);

            if (photo != null)
            {
                // photo fills the card, left darkened so the text keeps contrast
                root.Children.Add(new Image { Source = photo, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                // Horizontal scrim: nearly opaque at the left edge, where the text sits, fading to
                // mostly transparent at the right so the photo shows through there.
                var scrim = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                scrim.GradientStops.Add(new GradientStop(Color.FromArgb(0xF2, 0x0A, 0x0A, 0x0A), 0));
                scrim.GradientStops.Add(new GradientStop(Color.FromArgb(0xD7, 0x0A, 0x0A, 0x0A), 0.55));
                scrim.GradientStops.Add(new GradientStop(Color.FromArgb(0x46, 0x0A, 0x0A, 0x0A), 1));
                scrim.Freeze();
                root.Children.Add(new Rectangle { Fill = scrim });
            }
            else
            {
                // Without a photo, a red glow centred just past the bottom-right corner and five
                // slanted stripes fill the background.
                var glow = new RadialGradientBrush { Center = new Point(0.92, 1.05), GradientOrigin = new Point(0.92, 1.05), RadiusX = 0.7, RadiusY = 0.9 };
                glow.GradientStops.Add(new GradientStop(Color.FromArgb(0x6E, Red.R, Red.G, Red.B), 0));
                glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, Red.R, Red.G, Red.B), 1));
                glow.Freeze();
                root.Children.Add(new Rectangle { Fill = glow });
                var stripes = new Canvas();
                for (int i = 0; i < 5; i++)
                {
                    // The first stripe is strong (alpha 0xD2); the rest fade with i, so i=1 gives
                    // 0x17 and i=4 gives 0x0E.
                    var p = new Polygon { Fill = Solid((byte)(i == 0 ? 0xD2 : 0x1A - i * 0x03), Red) };
                    double x = 1180 + i * 70;
                    // Each stripe is a parallelogram 38 wide that shifts 420 left over the full
                    // height; for i=4, x=1460, so its top spans 1460–1498 and its bottom
                    // 1040–1078.
                    p.Points = new PointCollection { new Point(x, 0), new Point(x + 38, 0), new Point(x + 38 - 420, H), new Point(x - 420, H) };
                    stripes.Children.Add(p);
                }
                root.Children.Add(stripes);
            }

            // Child order matters: head docks top, foot docks bottom, and cols, added last, fills
            // whatever height remains.
            var dock = new DockPanel { Margin = new Thickness(70, 56, 70, 40) };
            root.Children.Add(dock);

            var head = new StackPanel();
            var tag = new StackPanel { Orientation = Orientation.Horizontal };
            tag.Children.Add(new Rectangle { Width = 46, Height = 6, Fill = Solid(Red), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
            tag.Children.Add(Text("RIG SPECS", 22, FontWeights.Bold, Solid(Red), Head, 4));
            head.Children.Add(tag);
            // An empty title falls back to a default; the width cap is 900 over a photo and 1100
            // without.
            head.Children.Add(Fit(Text(d.Title == "" ? "My Sim Rig" : d.Title, 78, FontWeights.Bold, Brushes.White, Head, 0), photo != null ? 900 : 1100));
            if (d.Subtitle != "") head.Children.Add(Text(d.Subtitle, 28, FontWeights.Normal, Solid(Color.FromRgb(0xBB, 0xBB, 0xBB)), Body, 0));
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);

            var foot = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
            foot.Children.Add(Text("community.example/rigcard", 18, FontWeights.SemiBold, Solid(Color.FromRgb(0x9A, 0x9A, 0x9A)), Body, 0));
            var tagline = Text("QuareDex Rig Card  ·  by PITCREW", 18, FontWeights.SemiBold, Solid(Color.FromRgb(0x9A, 0x9A, 0x9A)), Body, 0);
            tagline.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(tagline, Dock.Right);
            // Inserted before the left text and docked right, so the left text, as the last child,
            // fills the remaining width.
            foot.Children.Insert(0, tagline);
            DockPanel.SetDock(foot, Dock.Bottom);
            dock.Children.Add(foot);

            // Only shown specs with non-blank values reach the card; Pc decides which list, and so
            // which column, a spec joins.
            var specs = d.Specs.Where(s => s.Show && s.Value.Trim() != "").ToList();
            var gear = specs.Where(s => !s.Pc).ToList();
            var pc = specs.Where(s => s.Pc).ToList();

            var cols = new Grid { Margin = new Thickness(0, 34, 0, 0) };
            // Two columns plus the 50 gap take 990 over a photo, leaving the right side clear, or
            // 1330 without, inside the 1460 the margins allow.
            double colWidth = photo != null ? 470 : 640;
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colWidth) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colWidth) });
            int rows = Math.Max(gear.Count, pc.Count);
            // One font size serves both columns, taken from the longer list: 8 rows fails ≤5 and
            // ≤7 and gets 22; more than 9 rows gets 19.
            double size = rows <= 5 ? 30 : rows <= 7 ? 26 : rows <= 9 ? 22 : 19;
            // With no gear, PC specs move into the left column; the right column appears only when
            // both lists have entries.
            var left = Column(gear.Count > 0 ? gear : pc, size, colWidth);
            Grid.SetColumn(left, 0);
            cols.Children.Add(left);
            if (gear.Count > 0 && pc.Count > 0)
            {
                var right = Column(pc, size, colWidth);
                Grid.SetColumn(right, 2);
                cols.Children.Add(right);
            }
            dock.Children.Add(cols);
            return root;
        }

        /// <summary>
        /// Stacks label-over-value items whose spacing and label size scale with size: at size 30
        /// the label is 16.5 and each item has 18.6 below it. Values wrap within the column width
        /// and are cut with an ellipsis past a height of size×2.7, which is 81 at size 30.
        /// </summary>
        static StackPanel Column(List<Spec> specs, double size, double width)
        {
            var col = new StackPanel();
            foreach (var s in specs)
            {
                var item = new StackPanel { Margin = new Thickness(0, 0, 0, size * 0.62) };
                item.Children.Add(Text(s.Label.ToUpperInvariant(), size * 0.55, FontWeights.Bold, Solid(Red), Head, 2));
                var v = Text(s.Value, size, FontWeights.SemiBold, Brushes.White, Body, 0);
                v.TextWrapping = TextWrapping.Wrap;
                v.MaxWidth = width;
                v.MaxHeight = size * 2.7;
                v.TextTrimming = TextTrimming.CharacterEllipsis;
                item.Children.Add(v);
                col.Children.Add(item);
            }
            return col;
        }

        static TextBlock Text(string t, double size, FontWeight w, Brush fg, FontFamily f, double spacing)
        {
            var tb = new TextBlock { Text = t, FontSize = size, FontWeight = w, Foreground = fg, FontFamily = f };
            // Only whether spacing exceeds zero matters: the letters are then separated by hair
            // spaces, so "RIG" becomes R, hair space, I, hair space, G.
            if (spacing > 0) tb.Text = string.Join("\u200A", t.ToCharArray().Select(c => c.ToString()));
            return tb;
        }

        static UIElement Fit(TextBlock tb, double maxWidth)
        {
            // DownOnly lets the Viewbox scale the text down to MaxWidth but never up, so short
            // text keeps its font size.
            return new Viewbox { Child = tb, StretchDirection = StretchDirection.DownOnly, MaxWidth = maxWidth, HorizontalAlignment = HorizontalAlignment.Left };
        }

        public static RenderTargetBitmap Render(CardData d)
        {
            var root = Build(d);
            // The tree never joins a window, so Measure, Arrange and UpdateLayout must run first;
            // without them the elements have no size and the bitmap stays blank.
            root.Measure(new Size(W, H));
            root.Arrange(new Rect(0, 0, W, H));
            root.UpdateLayout();
            // At 96 DPI one unit equals one pixel; Pbgra32 is the premultiplied format
            // RenderTargetBitmap requires.
            var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            bmp.Freeze();
            return bmp;
        }

        public static void SavePng(BitmapSource bmp, string path)
        {
            // File.Create overwrites any existing file at path; the PNG holds a single frame made
            // from the given bitmap.
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(path)) enc.Save(fs);
        }
    }
}
