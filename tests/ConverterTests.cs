/*
 * Drives Converter directly: one instance is started once and then converts several files. The
 * tests check the PDFs it writes, reading page sizes back in points through TestFiles.PageSize,
 * and the exceptions it raises for input it refuses.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace SvgPdf.Tests
{
    public class ConverterTests
    {
        [Fact]
        public async Task ConvertsToTheSizeAsked()
        {
            L.Configure(new string[0]);
            string folder = TestFiles.Folder();
            string text = TestFiles.Write(folder, "text.svg", TestFiles.TextSvg("Embedded"));
            string plain = TestFiles.Write(folder, "plain.svg",
                "<svg xmlns='http://www.w3.org/2000/svg' width='50mm' height='30mm'><rect width='10' height='10'/></svg>");
            using (Converter converter = new Converter())
            {
                await converter.StartAsync();
                // 95 × 100 mm becomes 269.29 × 283.46 pt, at 72 points per 25.4 mm.
                await converter.ConvertAsync(text, Path.Combine(folder, "text.pdf"), 95, 100);
                // Passing 0, 0 takes the size from the drawing's own 50mm × 30mm, giving 141.73 ×
                // 85.04 pt.
                await converter.ConvertAsync(plain, Path.Combine(folder, "plain.pdf"), 0, 0);
            }
            byte[] pdf = File.ReadAllBytes(Path.Combine(folder, "text.pdf"));
            // Only the bytes before the first %%EOF are checked, so the page count covers the
            // first body and not any update appended after it.
            string original = Encoding.ASCII.GetString(pdf, 0, Encoding.ASCII.GetString(pdf).IndexOf("%%EOF"));
            Assert.StartsWith("%PDF-", original);
            // The \b keeps "/Type /Pages" from matching, so exactly one page object is required.
            Assert.Single(Regex.Matches(original, @"/Type\s*/Page\b"));
            Assert.Equal(new[] { 269.29, 283.46, 269.29, 283.46 }, TestFiles.PageSize(pdf));
            Assert.Equal(new[] { 141.73, 85.04, 141.73, 85.04 }, TestFiles.PageSize(File.ReadAllBytes(Path.Combine(folder, "plain.pdf"))));
        }

        [Fact]
        public async Task RefusesSystemFontsAndExistingFiles()
        {
            L.Configure(new string[0]);
            string folder = TestFiles.Folder();
            string system = TestFiles.Write(folder, "system.svg", TestFiles.TextSvg("sans-serif"));
            string text = TestFiles.Write(folder, "text.svg", TestFiles.TextSvg("Embedded"));
            string existing = TestFiles.Write(folder, "existing.pdf", "kept");
            using (Converter converter = new Converter())
            {
                await converter.StartAsync();
                // The message starts with Czech text because L.Configure was given no language
                // switch.
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => converter.ConvertAsync(system, Path.Combine(folder, "system.pdf"), 95, 100));
                Assert.StartsWith("Převod zastaven: náhradní nebo systémový font", error.Message);
                // An existing target raises IOException instead of being replaced.
                await Assert.ThrowsAsync<IOException>(() => converter.ConvertAsync(text, existing, 95, 100));
            }
            Assert.False(File.Exists(Path.Combine(folder, "system.pdf")));
            Assert.Equal("kept", File.ReadAllText(existing));
            // Only the three input files remain, so neither failure left a partial PDF behind.
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
    }
}
