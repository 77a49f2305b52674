/*
 * Loads an SVG file, refuses anything that could change its look at render time or pull in outside
 * content, and settles the page size in millimetres. Parsing ignores DTDs and uses no resolver; on
 * an XML error it retries with the text from IllustratorSvg.ExpandKnownNamespaces and then strips
 * known export helpers. Each element is checked for scripts, animation, foreignObject, event
 * attributes, non-embedded links and CSS. A missing width or height is derived from width, height
 * and viewBox so the aspect ratio is kept, and the result must lie between 1 and 2000 mm.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace SvgPdf
{
    sealed class SvgSource
    {
        /// <summary>
        /// Markup is the serialized root svg element; WidthMm and HeightMm are the final page size.
        /// </summary>
        public string Markup;
        public double WidthMm, HeightMm;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// A widthMm or heightMm of zero or less means that side is unknown and must be derived
        /// from the file.
        /// </summary>
        public static SvgSource Read(string path, double widthMm, double heightMm)
        {
            // With no resolver, no external DTD or entity is fetched while loading.
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            try
            {
                using (XmlReader reader = XmlReader.Create(path, settings))
                    doc.Load(reader);
            }
            catch (XmlException)
            {
                string repaired = IllustratorSvg.ExpandKnownNamespaces(path);
                // When the repair yields nothing, the original XmlException is rethrown with its
                // stack intact.
                if (repaired == null) throw;
                doc = new XmlDocument { XmlResolver = null };
                using (StringReader text = new StringReader(repaired))
                using (XmlReader reader = XmlReader.Create(text, settings))
                    doc.Load(reader);
            }
            IllustratorSvg.RemoveKnownExportHelpers(doc);
            XmlElement root = doc.DocumentElement;
            // The root must be svg in the SVG namespace; a document without that xmlns is refused.
            if (root == null || root.LocalName != "svg" || root.NamespaceURI != "http://www.w3.org/2000/svg")
                throw new InvalidDataException(L.T("Soubor není platné SVG."));

            foreach (XmlElement element in doc.SelectNodes("//*"))
            {
                // The case-insensitive "animate" prefix covers animate, animateMotion,
                // animateTransform and animateColor.
                if (element.LocalName == "script" || element.LocalName == "foreignObject" ||
                    element.LocalName.StartsWith("animate", StringComparison.OrdinalIgnoreCase) ||
                    element.LocalName == "set")
                    throw new InvalidDataException(L.T("SVG obsahuje skripty, animace nebo foreignObject; nelze zaručit statický vzhled."));
                foreach (XmlAttribute attr in element.Attributes)
                {
                    if (attr.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(L.T("SVG obsahuje obsluhu skriptových událostí."));
                    // LocalName matches both href and xlink:href; only fragment references and
                    // data: URIs pass.
                    if (attr.LocalName == "href" && !IsEmbedded(attr.Value))
                        throw new InvalidDataException(L.T("Externí zdroj v SVG: ") + attr.Value +
                            L.T(". Použijte samostatné SVG s vloženými zdroji."));
                    // Presentation attributes such as fill, filter or clip-path take url() as CSS does.
                    if (attr.LocalName == "style" || Regex.IsMatch(attr.Value, @"url\s*\(", RegexOptions.IgnoreCase)) CheckCss(attr.Value);
                }
                if (element.LocalName == "style") CheckCss(element.InnerText);
            }

            if (widthMm <= 0 || heightMm <= 0)
            {
                // LengthMm returns 0 for a missing attribute, a percentage or an unknown unit, so
                // those count as unknown.
                double ratioWidth = LengthMm(root.GetAttribute("width"));
                double ratioHeight = LengthMm(root.GetAttribute("height"));
                string[] parts = Regex.Split(root.GetAttribute("viewBox").Trim(), @"[\s,]+");
                if (parts.Length == 4)
                {
                    double vw = double.Parse(parts[2], Invariant), vh = double.Parse(parts[3], Invariant);
                    if (vw <= 0 || vh <= 0) throw new InvalidDataException(L.T("Neplatný viewBox."));
                    // With neither width nor height given, viewBox units count as CSS pixels at 96
                    // per inch; a viewBox of 0 0 96 192 gives 25.4 x 50.8 mm. If only one side is
                    // known, the other follows the viewBox ratio.
                    if (ratioWidth <= 0 && ratioHeight <= 0) { ratioWidth = vw * 25.4 / 96.0; ratioHeight = vh * 25.4 / 96.0; }
                    else if (ratioWidth <= 0) ratioWidth = ratioHeight * vw / vh;
                    else if (ratioHeight <= 0) ratioHeight = ratioWidth * vh / vw;
                }
                if (ratioWidth <= 0 || ratioHeight <= 0 || double.IsInfinity(ratioWidth) || double.IsInfinity(ratioHeight) ||
                    double.IsNaN(ratioWidth) || double.IsNaN(ratioHeight))
                    throw new InvalidDataException(L.T("Ze SVG nelze zjistit poměr stran. Zadejte oba rozměry nebo doplňte viewBox."));
                // With a width of 95 mm and a ratio of 50 x 100, the height becomes 95 * 100 / 50
                // = 190 mm.
                if (widthMm > 0) heightMm = widthMm * ratioHeight / ratioWidth;
                else if (heightMm > 0) widthMm = heightMm * ratioWidth / ratioHeight;
                else { widthMm = ratioWidth; heightMm = ratioHeight; }
            }
            // This range also applies to sizes passed in by the caller, not just to derived ones.
            if (double.IsNaN(widthMm) || double.IsInfinity(widthMm) || double.IsNaN(heightMm) ||
                double.IsInfinity(heightMm) || widthMm < 1 || heightMm < 1 || widthMm > 2000 || heightMm > 2000)
                throw new InvalidDataException(L.T("Rozměr stránky musí být mezi 1 a 2000 mm."));

            // Only the root element is kept, so the XML declaration and anything outside the root
            // are dropped.
            return new SvgSource { Markup = root.OuterXml, WidthMm = widthMm, HeightMm = heightMm };
        }
        private static bool IsEmbedded(string value)
        {
            value = value.Trim();
            return value.StartsWith("#") || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Rejects at-rules, animations, transitions, local() font sources and any backslash, since
        /// escapes could spell those words in a hidden form, and every url() target must be
        /// embedded.
        /// </summary>
        private static void CheckCss(string css)
        {
            if (Regex.IsMatch(css, @"@import|@media|@page|animation\s*:|transition\s*:|local\s*\(",
                RegexOptions.IgnoreCase))
                throw new InvalidDataException(L.T("SVG obsahuje závislé nebo proměnlivé CSS (import, local, media, page či animace)."));
            if (css.Contains("\\"))
                throw new InvalidDataException(L.T("Escapované CSS není v přísném režimu podporováno."));
            // The pattern skips an optional opening quote or space and captures the target up to
            // the first ), ' or ".
            foreach (Match match in Regex.Matches(css, @"url\s*\(\s*['\" + "\"" + @" ]?([^)'\" + "\"" + @"]+)", RegexOptions.IgnoreCase))
                if (!IsEmbedded(match.Groups[1].Value.Trim()))
                    throw new InvalidDataException(L.T("SVG odkazuje na externí zdroj v CSS."));
        }
        /// <summary>
        /// Converts a CSS length to millimetres; a bare number counts as px at 96 per inch, and a
        /// pica is 1/6 inch. Negative values, exponents and units other than the six listed give 0.
        /// </summary>
        private static double LengthMm(string value)
        {
            Match match = Regex.Match(value.Trim(), @"^([0-9]*\.?[0-9]+)\s*(mm|cm|in|pt|pc|px)?$", RegexOptions.IgnoreCase);
            if (!match.Success) return 0;
            double number = double.Parse(match.Groups[1].Value, Invariant);
            switch (match.Groups[2].Value.ToLowerInvariant())
            {
                case "mm": return number;
                case "cm": return number * 10;
                case "in": return number * 25.4;
                case "pt": return number * 25.4 / 72.0;
                case "pc": return number * 25.4 / 6.0;
                default: return number * 25.4 / 96.0;
            }
        }
    }
}
