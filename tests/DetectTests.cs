/*
 * Checks Detect against fixed inputs: device names mapped to categories, and a fake Steam install
 * whose registry key and library file the test builds itself and removes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace QuareDex.RigCard.Tests
{
    public class DetectTests
    {
        /// <summary>
        /// The names mix keywords, so the expected values pin which one wins; a name with no known
        /// keyword falls back to "Sim gear".
        /// </summary>
        [Theory]
        [InlineData("Acme Wheel Pedals", "Pedals")]
        [InlineData("Acme Button Box Dash", "Button box")]
        [InlineData("Acme Wheel Base", "Wheelbase")]
        [InlineData("Acme Gizmo", "Sim gear")]
        public void CategoryTakesTheFirstMatchInOrder(string name, string category)
        {
            Assert.Equal(category, Detect.Category(name));
        }

        [Fact]
        public void AllListsSimsFromEverySteamLibrary()
        {
            // Mono keeps the registry under HOME, which tests.runsettings points at a folder of
            // the tests' own.
            string steam = Path.Combine(Path.GetTempPath(), "rigcard-steam-" + Guid.NewGuid().ToString("N"));
            string library = steam + "-library";
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "assettocorsa"));
            Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Le Mans Ultimate"));
            // VDF escapes backslashes, so each "/" of a Unix temp path becomes a doubled
            // backslash; Le Mans Ultimate exists only in this extra library, so LMU in the Sims
            // value shows the file was followed.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("/", "\\\\") + "\"\n\t}\n}\n");
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", steam);

                var specs = Detect.All();

                Assert.Equal(new[] { "Cockpit", "Seat", "Sims" }, specs.Select(s => s.Label));
                Assert.All(specs.Take(2), s => Assert.False(s.Show || s.Auto));
                Assert.Equal("LMU · AC", specs[2].Value);
                Assert.True(specs[2].Pc && specs[2].Auto);
            }
            finally
            {
                // The false argument stops this from throwing when the key was never created; it
                // removes all of Software\Valve, not only the Steam subkey.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve", false);
                Directory.Delete(steam, true);
                Directory.Delete(library, true);
            }
        }
    }
}
