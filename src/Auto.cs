/*
 * Gathers the rig's hardware and installed games into a list of Spec rows that the card later
 * filters and lays out. All() is the entry point: it runs the gear, monitor, CPU, GPU, RAM and
 * game probes in that order, which is also the order the rows appear. The probes read WMI through
 * Query, the registry and Steam library folders, and each one swallows its own failures and
 * returns an empty result, so a missing source yields a missing row rather than an exception.
 * Detected rows are flagged Auto and, except for gear rows, Pc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuareDex.RigCard
{
    /// <summary>
    /// One card row: Pc sends it to the PC column instead of the gear column, Auto marks a detected
    /// value, and Show set to false keeps it off the card while leaving it in the list.
    /// </summary>
    public class Spec
    {
        public bool Pc, Auto;
        public string Label = "";
        public string Value = "";
        public bool Show = true;
    }

    public static class Detect
    {
        public static List<Spec> All()
        {
            var list = new List<Spec>();
            list.AddRange(Gear());
            // Cockpit and Seat cannot be detected, so they are added blank and hidden; because
            // they are not Auto, they survive the final filter.
            foreach (var g in new[] { "Cockpit", "Seat" }) list.Add(new Spec { Label = g, Value = "", Show = false });
            var displays = Monitors();
            if (displays != "") list.Add(new Spec { Label = "Display", Value = displays, Pc = true, Auto = true });
            list.Add(new Spec { Label = "CPU", Value = Cpu(), Pc = true, Auto = true });
            list.Add(new Spec { Label = "GPU", Value = Gpu(), Pc = true, Auto = true });
            list.Add(new Spec { Label = "RAM", Value = Ram(), Pc = true, Auto = true });
            var sims = Sims();
            if (sims != "") list.Add(new Spec { Label = "Sims", Value = sims, Pc = true, Auto = true });
            // Drops detected rows whose probe found nothing, such as after a failed CPU query,
            // while keeping every manual row.
            return list.Where(s => s.Value != "" || !s.Auto).ToList();
        }

        /// <summary>
        /// Copies results into a list inside the using blocks so they are fully enumerated before
        /// the searcher and collection are disposed. Any WMI error is swallowed and yields an empty
        /// list, so callers only have to handle getting no results; a null scope uses the
        /// searcher's default namespace.
        /// </summary>
        static IEnumerable<ManagementObject> Query(string q, string scope = null)
        {
            var list = new List<ManagementObject>();
            try
            {
                using (var s = scope == null ? new ManagementObjectSearcher(q) : new ManagementObjectSearcher(scope, q))
                using (var col = s.Get())
                    foreach (ManagementObject o in col) list.Add(o);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Strips trademark marks and core-count suffixes: "X(R) Y(TM) Z CPU @ 3.60GHz" becomes "X
        /// Y Z @ 3.60GHz", and "A B 8-Core Processor" becomes "A B". A null name becomes empty.
        /// </summary>
        static string Clean(string s)
        {
            s = (s ?? "").Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Replace("CPU @", "@");
            s = Regex.Replace(s, @"\s+\d+-Core Processor", "");
            s = Regex.Replace(s, @"\s{2,}", " ");
            return s.Trim();
        }

        public static string Cpu()
        {
            // Only the first processor is read, so a machine with several reports one name.
            var o = Query("SELECT Name FROM Win32_Processor").FirstOrDefault();
            return o == null ? "" : Clean(o["Name"] as string);
        }

        public static string Gpu()
        {
            // Adapters whose names match the virtual or remote pattern are dropped, then duplicate
            // names from identical cards collapse.
            var names = Query("SELECT Name, AdapterRAM FROM Win32_VideoController")
                .Select(o => Clean(o["Name"] as string))
                .Where(n => n != "" && !Regex.IsMatch(n, @"basic display|virtual|parsec|remote|meta|oculus|spacedesk|idd|indirect|citrix|vnc", RegexOptions.IgnoreCase))
                .Distinct().ToList();
            // A stable sort puts names matching the discrete-card pattern first and keeps WMI
            // order otherwise.
            names = names.OrderByDescending(n => Regex.IsMatch(n, @"rtx|gtx|rx \d|radeon rx|arc a|arc b", RegexOptions.IgnoreCase)).ToList();
            // With several adapters and a discrete-looking one first, only that one is reported,
            // so an integrated plus a discrete adapter gives the discrete name alone; otherwise
            // all names are joined with " + ".
            if (names.Count > 1 && Regex.IsMatch(names[0], @"rtx|gtx|radeon rx|rx \d|arc", RegexOptions.IgnoreCase)) return names[0];
            return string.Join(" + ", names);
        }

        public static string Ram()
        {
            var sticks = Query("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory").ToList();
            if (sticks.Count == 0) return "";
            // Capacity is summed in bytes and converted to GiB, and a stick whose value fails to
            // convert counts as 0: two 17179869184-byte sticks give 32.
            double gb = sticks.Sum(o => { try { return Convert.ToDouble(o["Capacity"]); } catch { return 0.0; } }) / (1024.0 * 1024 * 1024);
            int speed = 0;
            foreach (var o in sticks)
            {
                try
                {
                    // Prefers the configured clock and falls back to the rated Speed when it is 0;
                    // the highest value across all sticks wins.
                    int s = Convert.ToInt32(o["ConfiguredClockSpeed"] ?? 0);
                    if (s == 0) s = Convert.ToInt32(o["Speed"] ?? 0);
                    speed = Math.Max(speed, s);
                }
                catch { }
            }
            string type = "";
            try
            {
                // Only the first stick's SMBIOS type is read; codes outside the three mapped ones
                // give no type text.
                int t = Convert.ToInt32(sticks[0]["SMBIOSMemoryType"] ?? 0);
                type = t == 34 ? "DDR5" : t == 26 ? "DDR4" : t == 24 ? "DDR3" : "";
            }
            catch { }
            string size = Math.Round(gb).ToString() + " GB";
            // 32 GB with type 26 and speed 3200 gives "32 GB DDR4 3200 MT/s"; a missing part is
            // simply left out.
            return size + (type != "" ? " " + type : "") + (speed > 0 ? " " + speed + " MT/s" : "");
        }

        public static string Monitors()
        {
            var names = new List<string>();
            // Monitor names come from the root\wmi namespace as arrays of ushort character codes.
            foreach (var o in Query("SELECT UserFriendlyName, ManufacturerName FROM WmiMonitorID", @"root\wmi"))
            {
                string name = Ushorts(o["UserFriendlyName"]);
                // Without a friendly name, the maker code plus " monitor" is used, so a detected
                // monitor never drops out.
                if (name == "") name = Ushorts(o["ManufacturerName"]) + " monitor";
                names.Add(name.Trim());
            }
            // Identical names collapse with a count: three same-named panels and one other give
            // "3× Name + Other".
            var grouped = names.Where(n => n != "").GroupBy(n => n)
                .Select(g => (g.Count() > 1 ? g.Count() + "× " : "") + g.Key);
            return string.Join(" + ", grouped);
        }

        static string Ushorts(object v)
        {
            // Reads characters up to the first 0 terminator; anything that is not a ushort array
            // yields empty.
            var a = v as ushort[];
            if (a == null) return "";
            var sb = new StringBuilder();
            foreach (var c in a) { if (c == 0) break; sb.Append((char)c); }
            return sb.ToString().Trim();
        }

        // ---- sim gear from OEM VID/PID + HID products -------------------------

        static readonly string[] Cats = { "Wheelbase", "Wheel", "Pedals", "Shifter", "Handbrake", "Button box", "Dash", "Sim gear" };

        /// <summary>
        /// Collects the vendor/product ID pairs of attached HID and USB devices, normalised to
        /// upper-case "VID_XXXX&amp;PID_XXXX" so that a device seen under both buses counts once.
        /// Each pair is looked up under the joystick OEM registry key, current user before local
        /// machine, and its OEMName becomes the device name; pairs with no entry are skipped.
        /// </summary>
        public static List<Spec> Gear()
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Query("SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'HID\\\\VID_%' OR DeviceID LIKE 'USB\\\\VID_%'"))
            {
                var m = Regex.Match(o["DeviceID"] as string ?? "", @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (m.Success) ids.Add(("VID_" + m.Groups[1].Value + "&PID_" + m.Groups[2].Value).ToUpperInvariant());
            }
            var names = new List<string>();
            try
            {
                // An exception here stops the remaining lookups but keeps the names already
                // collected.
                using (var user = Registry.CurrentUser.OpenSubKey(@"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM"))
                using (var machine = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM"))
                    foreach (var vp in ids)
                    {
                        // Known IDs are rejected before any registry lookup; the name filter runs
                        // after a name is found.
                        if (Virtual(vp, "")) continue;
                        string name = null;
                        foreach (var root in new[] { user, machine })
                            if (root != null && name == null)
                                using (var k = root.OpenSubKey(vp)) name = k == null ? null : k.GetValue("OEMName") as string;
                        if (!string.IsNullOrWhiteSpace(name) && !Virtual(vp, name)) names.Add(name.Trim());
                    }
            }
            catch { }

            var specs = new List<Spec>();
            // Names are de-duplicated ignoring case, grouped by Category and ordered by Cats, so
            // each category becomes one row, such as Pedals, with its names joined by " · ".
            foreach (var g in names.Distinct(StringComparer.OrdinalIgnoreCase)
                .GroupBy(Category).OrderBy(g => Order(g.Key)))
                specs.Add(new Spec { Label = g.Key, Value = string.Join(" · ", g.Select(Pretty)), Auto = true });
            return specs;
        }

        static bool Virtual(string vp, string name)
        {
            if (vp.StartsWith("VID_8888", StringComparison.OrdinalIgnoreCase) || vp.Equals("VID_1234&PID_BEAD", StringComparison.OrdinalIgnoreCase)) return true;
            // The name pattern rejects remapping tools, virtual devices, gamepads and ordinary
            // input peripherals that also report OEM names.
            return Regex.IsMatch(name, @"vjoy|remapper|simhub|virtual|xbox|keyboard|mouse|receiver", RegexOptions.IgnoreCase);
        }

        static string Pretty(string n)
        {
            // Rewrites the listed all-caps maker words so only the first letter stays capital; \b
            // prevents matches inside longer words, and all other text is untouched.
            return Regex.Replace(n, @"\b(CONSPIT|SIMAGIC|MOZA|FANATEC|THRUSTMASTER|HEUSINKVELD|SIMUCUBE|ASETEK|CAMMUS|LOGITECH)\b",
                m => m.Value.Substring(0, 1) + m.Value.Substring(1).ToLowerInvariant());
        }

        static int Order(string c)
        {
            // Names outside Cats sort last via 99, although Category only ever returns members of
            // Cats.
            int i = Array.IndexOf(Cats, c);
            return i < 0 ? 99 : i;
        }

        public static string Category(string n)
        {
            // Patterns run on the lower-cased name and the first match wins, so order settles
            // overlaps: a name with both "pedal" and "wheel" is Pedals, "button box" beats "dash",
            // and "wheel base" is caught as Wheelbase before the Wheel test runs. Names that match
            // nothing become Sim gear.
            string s = n.ToLowerInvariant();
            Func<string, bool> m = p => Regex.IsMatch(s, p);
            if (m(@"pedal|\bhpp\b|\bcrp\b|sprint|xgt|\blc\b")) return "Pedals";
            if (m(@"shifter|h-pattern|sequential|ds-8x|\bsq\b")) return "Shifter";
            if (m(@"handbrake|\bhbp\b|\bhb\b")) return "Handbrake";
            if (m(@"display ?dash|button ?box|interlock|panel|switch")) return "Button box";
            if (m(@"\bcsd\b|nano|\bdash\b|vocore|screen")) return "Dash";
            if (m(@"simucube|wheelbase|wheel base|direct ?drive|\bdd\s?\d|dd pro|csl dd|gt dd|moza r\d|accuforce|directforce|t818|\bvd\d")) return "Wheelbase";
            if (m(@"wheel|rim|delta|savu|sc-link|formula|gt neo|\bks\b|\bchs\b|hub")) return "Wheel";
            return "Sim gear";
        }

        // ---- installed sims ---------------------------------------------------

        public static string Sims()
        {
            var found = new List<string>();
            // Each pair holds a folder name under steamapps\common and the short label shown on
            // the card.
            var games = new[]
            {
                new[] { "Le Mans Ultimate", "LMU" }, new[] { "Assetto Corsa Competizione", "ACC" }, new[] { "Automobilista 2", "AMS2" },
                new[] { "rFactor 2", "rF2" }, new[] { "Assetto Corsa EVO", "AC EVO" }, new[] { "assettocorsa", "AC" }, new[] { "Assetto Corsa Rally", "AC Rally" },
                new[] { "RaceRoom Racing Experience", "RaceRoom" }, new[] { "F1 25", "F1 25" }, new[] { "F1 24", "F1 24" }, new[] { "BeamNG.drive", "BeamNG" },
                new[] { "ForzaHorizon6", "Forza Horizon 6" }, new[] { "ForzaHorizon5", "Forza Horizon 5" }, new[] { "Project CARS 2", "PCARS 2" },
                new[] { "EA SPORTS WRC", "EA WRC" }, new[] { "Richard Burns Rally", "RBR" }, new[] { "Dirt Rally 2.0", "DiRT Rally 2" }
            };
            var installed = SteamGames();
            // This one is detected by a folder in the user's Documents rather than through Steam,
            // and it is listed first.
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iRacing"))) found.Add("iRacing");
            foreach (var g in games)
                if (installed.Contains(g[0])) found.Add(g[1]);
            // Distinct keeps the first of any repeated label.
            return string.Join(" · ", found.Distinct());
        }

        static HashSet<string> SteamGames()
        {
            // Returns the folder names under every known Steam library's steamapps\common,
            // compared ignoring case, so Sims matches table names regardless of case.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The default install path is always tried; the registry SteamPath, with forward
            // slashes turned into backslashes, goes in front of it.
            var libs = new List<string> { @"C:\Program Files (x86)\Steam" };
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string p = k == null ? null : k.GetValue("SteamPath") as string;
                    if (!string.IsNullOrEmpty(p)) libs.Insert(0, p.Replace('/', '\\'));
                }
            }
            catch { }
            // Iterates a snapshot because library paths read from each libraryfolders.vdf are
            // appended to libs inside the loop, and enumerating libs directly would throw; the
            // appended libraries are not themselves searched for further vdf files.
            foreach (var lib in libs.ToList())
            {
                try
                {
                    string vdf = Path.Combine(lib, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s*""([^""]+)"""))
                            libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch { }
            }
            // Distinct removes a library reached through both the registry and a vdf; a library
            // without a common folder throws and is skipped.
            foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
                try
                {
                    foreach (var d in Directory.GetDirectories(Path.Combine(lib, "steamapps", "common")))
                        result.Add(Path.GetFileName(d));
                }
                catch { }
            return result;
        }
    }
}
