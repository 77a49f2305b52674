/*
 * Converts one SVG file into a single-page PDF by sending DevTools Protocol commands through an
 * EdgeClient. ConvertAsync reads the SVG with SvgSource and wraps its markup in a restricted HTML
 * page. It loads that page as a data URL, waits for the SVG to appear, runs an embedded script and
 * checks the fonts of every text node. It then prints, validates the PDF bytes, resizes them with
 * PdfPageSize.SetExact and saves through a temporary file. StartAsync must finish before
 * ConvertAsync is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace SvgPdf
{
    internal sealed class Converter : IDisposable
    {
        private readonly EdgeClient browser = new EdgeClient();

        public Task StartAsync() { return browser.StartAsync(); }

        public async Task ConvertAsync(string input, string output, double widthMm, double heightMm)
        {
            // Checked first so no browser work is done for an output that already exists.
            if (File.Exists(output)) throw new IOException(L.T("Cílový soubor už existuje: ") + output);
            var svg = SvgSource.Read(input, widthMm, heightMm);
            // The invariant culture keeps a dot as the decimal separator in the CSS, and the
            // format drops trailing zeros: 210.5 becomes "210.5" and 210 becomes "210".
            string width = svg.WidthMm.ToString("0.########", CultureInfo.InvariantCulture);
            string height = svg.HeightMm.ToString("0.########", CultureInfo.InvariantCulture);
            // The printed page is one millimetre larger than the drawing in each direction, so a
            // 210 mm width gives a 211 mm @page width.
            string pageWidth = (svg.WidthMm + 1).ToString("0.########", CultureInfo.InvariantCulture);
            string pageHeight = (svg.HeightMm + 1).ToString("0.########", CultureInfo.InvariantCulture);
            // The Content-Security-Policy allows only inline styles and data: fonts and images,
            // and forbids page scripts and all other loads.
            string html = "<!doctype html><html><head><meta charset='utf-8'><title>"
                + WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(input))
                + "</title><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; font-src data:; img-src data:; script-src 'none'\">"
                + "<style>@page{size:" + pageWidth + "mm " + pageHeight + "mm;margin:0}"
                + "html,body{margin:0;padding:0;width:" + width + "mm;height:" + height + "mm;}"
                + "body>svg{display:block!important;width:" + width + "mm!important;height:" + height
                + "mm!important;max-width:none!important;max-height:none!important;print-color-adjust:exact;-webkit-print-color-adjust:exact}</style></head><body>" + svg.Markup + "</body></html>";
            await browser.CallAsync("Page.navigate", new { url = "data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)) }).ConfigureAwait(false);
            // Polls every 50 ms until the document is complete and contains an svg element, and
            // gives up after 200 retries, about ten seconds.
            await browser.EvaluateAsync("new Promise((resolve,reject)=>{let n=0;const check=()=>{if(document.readyState==='complete'&&document.querySelector('svg'))resolve(true);" + (L.English
                    ? "else if(++n>200)reject(new Error('SVG did not load'));else setTimeout(check,50)};check()})"
                    : "else if(++n>200)reject(new Error('SVG se nenačetlo'));else setTimeout(check,50)};check()})")).ConfigureAwait(false);
            string script;
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(L.English ? "Prepare.en.js" : "Prepare.js");
            using (var reader = new StreamReader(stream)) script = reader.ReadToEnd();
            // The script's result is read as an integer and later compared with the number of
            // glyphs the browser reports.
            int expected = Convert.ToInt32(await browser.EvaluateAsync(script).ConfigureAwait(false));

            var document = await browser.CallAsync("DOM.getDocument", new { }).ConfigureAwait(false);
            int rootId = Convert.ToInt32(((Dictionary<string, object>)document["root"])["nodeId"]);
            var query = await browser.CallAsync("DOM.querySelectorAll", new { nodeId = rootId, selector = "text,tspan" }).ConfigureAwait(false);
            var textNodeIds = query["nodeIds"];
            var textNodes = ((System.Collections.IEnumerable)textNodeIds).Cast<object>()
                .Select(id => (object)new { nodeId = Convert.ToInt32(id) }).ToArray();
            var fonts = await browser.CallManyAsync("CSS.getPlatformFontsForNode", textNodes).ConfigureAwait(false);
            int rendered = 0;
            foreach (var entry in fonts)
            {
                // Any glyph drawn with a font that is not custom stops the conversion, so fallback
                // or system fonts never reach the PDF.
                foreach (var font in (System.Collections.IEnumerable)entry["fonts"])
                {
                    var descriptor = (Dictionary<string, object>)font;
                    int count = Convert.ToInt32(descriptor["glyphCount"]);
                    if (count > 0 && !Convert.ToBoolean(descriptor["isCustomFont"]))
                        throw new InvalidDataException(L.T("Převod zastaven: náhradní nebo systémový font „") + descriptor["familyName"] + L.T("“. Vložte všechny potřebné fonty do SVG, nebo exportujte text do křivek."));
                    rendered += count;
                }
            }
            // A positive expected count with zero reported glyphs means text was not confirmed as
            // drawn, so nothing is saved.
            if (expected > 0 && rendered == 0) throw new InvalidDataException(L.T("Prohlížeč nepotvrdil vykreslení textu. PDF nebylo uloženo."));

            // Paper size is given in inches: a padded width of 211 mm gives 211 / 25.4 ≈ 8.307 in.
            var result = await browser.CallAsync("Page.printToPDF", new
            {
                printBackground = true,
                displayHeaderFooter = false,
                preferCSSPageSize = true,
                marginTop = 0,
                marginBottom = 0,
                marginLeft = 0,
                marginRight = 0,
                paperWidth = (svg.WidthMm + 1) / 25.4,
                paperHeight = (svg.HeightMm + 1) / 25.4,
                scale = 1
            }).ConfigureAwait(false);
            byte[] pdf = Convert.FromBase64String((string)result["data"]);
            if (pdf.Length < 100 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-") throw new InvalidDataException(L.T("Prohlížeč nevrátil platné PDF."));
            pdf = PdfPageSize.SetExact(pdf, svg.WidthMm, svg.HeightMm);
            string folder = Path.GetDirectoryName(Path.GetFullPath(output));
            Directory.CreateDirectory(folder);
            // The bytes are written to a uniquely named temporary file and then moved, so the
            // output path never holds a partial PDF. File.Move also fails if the output has
            // appeared in the meantime. The finally block deletes the leftover temporary file.
            string temp = Path.Combine(folder, ".svgpdf-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temp, pdf);
                File.Move(temp, output);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public void Dispose() { browser.Dispose(); }
    }
}
