/*
 * Exercises the window and its supporting pieces: switching its language, the help texts, the
 * language argument, and settings stored in the registry. Captions gathers every visible text so
 * that a language switch can be checked all at once. Each test that changes the language resets it
 * to Czech, because the setting is shared by all tests.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace SvgPdf.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Every caption of the window: controls, column titles, list items and help menu items.
        /// </summary>
        private static string[] Captions(MainForm form)
        {
            var controls = TestFiles.All(form).ToArray();
            // The selector is left out, so only captions that follow the chosen language are
            // compared.
            return controls.Where(control => control.Name != "languageSelector").Select(control => control.Text)
                .Concat(controls.OfType<ListView>().SelectMany(list => list.Columns.Cast<ColumnHeader>()).Select(column => column.Text))
                .Concat(controls.OfType<ComboBox>().Where(box => box.Name != "languageSelector").SelectMany(box => box.Items.Cast<object>()).Select(item => item.ToString()))
                .Concat(controls.Select(control => control.ContextMenuStrip).Where(menu => menu != null).SelectMany(menu => menu.Items.Cast<ToolStripItem>()).Select(item => item.Text))
                .ToArray();
        }

        private static void Choose(MainForm form, int language)
        {
            ((ComboBox)form.Controls.Find("languageSelector", true)[0]).SelectedIndex = language;
        }

        [Fact]
        public void LanguageSelectorTurnsTheWindowEnglishAndBack()
        {
            L.Configure(new string[0]);
            string path = TestFiles.RegistryPath();
            using (MainForm form = new MainForm(UserSettings.Load(path)))
            {
                form.Show();
                Choose(form, 1);
                string[] captions = Captions(form);
                foreach (string caption in new[] { "Convert to PDF", "File", "Status", "Location", "Guide", "Licence terms", "Version and information" })
                    Assert.Contains(caption, captions);
                // No Czech letter with a diacritic may remain in any caption after switching to
                // English.
                Assert.DoesNotContain(captions, caption => Regex.IsMatch(caption, "[ěščřžýáíéůúťďňĚŠČŘŽÝÁÍÉŮÚŤĎŇ]"));
                form.Close();
            }
            // The choice is read back from the same registry path, and a new window opens in
            // English.
            Assert.Equal("en", UserSettings.Load(path).Language);
            using (MainForm form = new MainForm(UserSettings.Load(path)))
            {
                form.Show();
                Assert.Contains("Convert to PDF", Captions(form));
                Choose(form, 0);
                string[] captions = Captions(form);
                foreach (string caption in new[] { "Převést do PDF", "Soubor", "Stav", "Umístění", "Návod", "Licenční podmínky", "Verze a informace" })
                    Assert.Contains(caption, captions);
                form.Close();
            }
            Assert.Equal("cs", UserSettings.Load(path).Language);
        }

        [Fact]
        public void HelpPagesComeFromTheirResources()
        {
            string version = typeof(L).Assembly.GetName().Version.ToString(3);
            // The version has three parts, as used for the {VERSION} text in the about page.
            Assert.Matches(@"^\d+\.\d+\.\d+$", version);
            foreach (string language in new[] { "cs", "en" })
            {
                L.Configure(new[] { "--lang", language });
                Assert.Equal(L.Read(L.English ? "HelpGuide.en.txt" : "HelpGuide.txt"), HelpContent.TextFor("guide"));
                string license = HelpContent.TextFor("license");
                Assert.StartsWith(L.Read(L.English ? "License.en.txt" : "License.txt"), license);
                // The licence page is the program's licence followed by the font licence.
                Assert.EndsWith(L.Read("NunitoOFL.txt"), license);
                Assert.Contains("SIL OPEN FONT LICENSE", license);
                string about = HelpContent.TextFor("about");
                Assert.Equal(L.Read(L.English ? "About.en.txt" : "About.cs.txt").Replace("{VERSION}", version), about);
            }
            // An unknown topic name is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => HelpContent.TextFor("index"));
            // Resets to Czech, since the language is one static setting shared by later tests.
            L.Configure(new string[0]);
        }

        [Fact]
        public void ConfigureTakesOutOneLanguageSwitch()
        {
            // The switch name matches regardless of case while the value does not; the switch and
            // its value are removed and the rest keeps its order.
            Assert.Equal(new[] { "a.svg", "--gui" }, L.Configure(new[] { "a.svg", "--LANG", "en", "--gui" }));
            Assert.True(L.English);
            Assert.Empty(L.Configure(new[] { "--lang", "cs" }));
            Assert.False(L.English);
            // Refused: a repeated switch, a missing value, an uppercase value, and an unsupported
            // language.
            foreach (string[] args in new[] { new[] { "--lang", "en", "--lang", "en" }, new[] { "--lang" }, new[] { "--lang", "EN" }, new[] { "--lang", "de" } })
                Assert.Throws<ArgumentException>(() => L.Configure(args));
            L.Configure(new string[0]);
        }

        [Fact]
        public void SettingsAreReadBackAndOutOfRangeValuesFallBack()
        {
            string path = TestFiles.RegistryPath();
            UserSettings settings = UserSettings.Load(path);
            settings.SizeMode = 2; settings.AnchorWidth = false; settings.Width = 12.345; settings.Height = 2000;
            settings.Destination = "/tmp/pdf"; settings.InputFolder = "/tmp/svg"; settings.Language = "en";
            settings.Save();
            UserSettings loaded = UserSettings.Load(path);
            Assert.Equal(new object[] { 2, false, 12.345, 2000.0, "/tmp/pdf", "/tmp/svg", "en" },
                new object[] { loaded.SizeMode, loaded.AnchorWidth, loaded.Width, loaded.Height, loaded.Destination, loaded.InputFolder, loaded.Language });
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
            {
                // Out-of-range values fall back: SizeMode 3 becomes 0, Width 0.5 becomes 95, and
                // Height 2000.5 becomes 100, while 2000 itself was kept above.
                key.SetValue("SizeMode", 3); key.SetValue("Width", "0.5"); key.SetValue("Height", "2000.5");
            }
            loaded = UserSettings.Load(path);
            Assert.Equal(new object[] { 0, 95.0, 100.0 }, new object[] { loaded.SizeMode, loaded.Width, loaded.Height });
        }
    }
}
