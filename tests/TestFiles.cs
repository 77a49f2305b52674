/*
 * Shared helpers for the tests: fresh temporary folders, file writing, a text drawing with an
 * embedded font, unique registry paths, flattening of control trees, and reading page sizes back
 * from PDF bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// L's language is one static setting, and no two tests build forms at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SvgPdf.Tests
{
    internal static class TestFiles
    {
        /// <summary>
        /// Read once when the type is first used; without this font file every test that touches
        /// TestFiles fails.
        /// </summary>
        private static readonly string Font = Convert.ToBase64String(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));

        public static string Folder()
        {
            // A GUID in each name keeps tests from sharing a folder; folders are not deleted
            // afterwards.
            string path = Path.Combine(Path.GetTempPath(), "SvgPdfTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Creates any parent folders, so names such as "sub/b.svg" work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Text drawn in fontFamily; the SVG embeds DejaVu Sans as "Embedded".
        /// </summary>
        public static string TextSvg(string fontFamily)
        {
            // The viewBox matches the millimetre size, so user units are millimetres; the font
            // travels as a base64 data URI.
            return "<svg xmlns='http://www.w3.org/2000/svg' width='80mm' height='40mm' viewBox='0 0 80 40'><style>@font-face{font-family:Embedded;src:url(data:font/ttf;base64,"
                + Font + ")}</style><text x='5' y='20' font-size='10' font-family='" + fontFamily + "'>Štítek <tspan>1</tspan></text></svg>";
        }

        public static string RegistryPath()
        {
            // A new subkey on each call, so every settings test starts from empty values.
            return @"Software\Zalrotia\SVG-PDF converter tests\" + Guid.NewGuid().ToString("N");
        }

        public static IEnumerable<Control> All(Control control)
        {
            // Depth-first: each child comes before its own descendants, and the root itself is not
            // included.
            return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        /// <summary>
        /// Width and height in points of the last MediaBox and CropBox, those of the appended page.
        /// </summary>
        public static double[] PageSize(byte[] pdf)
        {
            string text = Encoding.GetEncoding(28591).GetString(pdf);
            var sizes = new List<double>();
            foreach (string name in new[] { "MediaBox", "CropBox" })
            {
                // The last match is taken because an appended update comes after the original box;
                // e.g. [0 558.42543307 269.29133858 841.89] gives 269.29 and 283.46.
                double[] box = Regex.Matches(text, "/" + name + @"\s*\[([^\]]+)\]").Cast<Match>().Last().Groups[1].Value
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                sizes.Add(Math.Round(box[2] - box[0], 2));
                sizes.Add(Math.Round(box[3] - box[1], 2));
            }
            return sizes.ToArray();
        }
    }
}
