/*
 * Checks SvgSource.Read in three areas: sizes taken from units, the viewBox or the aspect ratio;
 * refusal of scripts, animation, event handlers and references outside the file; and removal of
 * helper markup from a design application export. Every Read writes a new, uniquely named file in
 * the test instance's own folder.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace SvgPdf.Tests
{
    public class SvgSourceTests
    {
        /// <summary>
        /// xunit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = TestFiles.Folder();

        private SvgSource Read(string attributes, string content, double widthMm = 0, double heightMm = 0)
        {
            return SvgSource.Read(TestFiles.Write(folder, Guid.NewGuid().ToString("N") + ".svg",
                "<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' " + attributes + ">" + content + "</svg>"), widthMm, heightMm);
        }

        [Fact]
        public void SizeComesFromTheUnitsTheViewBoxOrTheRatio()
        {
            L.Configure(new string[0]);
            // 1in = 72pt = 6pc = 96px = 25.4 mm, and a bare number counts as px.
            var units = new[] { Tuple.Create("12mm", 12.0), Tuple.Create("2cm", 20.0), Tuple.Create("1in", 25.4), Tuple.Create("72pt", 25.4),
                Tuple.Create("6pc", 25.4), Tuple.Create("96px", 25.4), Tuple.Create("96", 25.4) };
            foreach (var unit in units)
                Assert.Equal(unit.Item2, Read("width='" + unit.Item1 + "' height='10mm'", "").WidthMm, 6);
            // 378 px / 96 × 25.4 = 100.0125 mm, and 189 px gives 50.00625 mm.
            SvgSource viewBox = Read("viewBox='0 0 378 189'", "");
            Assert.Equal(100.0125, viewBox.WidthMm, 6);
            Assert.Equal(50.00625, viewBox.HeightMm, 6);
            // Commas also separate viewBox values; with the width fixed at 95 mm, the 200:100
            // ratio gives a height of 47.5.
            Assert.Equal(47.5, Read("viewBox='0,0,200,100'", "", 95, 0).HeightMm, 6);
            // A height of 30mm with a 2:1 viewBox gives a width of 60 mm.
            Assert.Equal(60, Read("height='30mm' viewBox='0 0 200 100'", "").WidthMm, 6);
            // A requested height of 40 mm on a 50 × 25 mm drawing gives a width of 80 mm, keeping
            // the 2:1 ratio.
            Assert.Equal(80, Read("width='50mm' height='25mm'", "", 0, 40).WidthMm, 6);
        }

        [Fact]
        public void RefusesWhatIsNotStaticOrSelfContained()
        {
            L.Configure(new string[0]);
            // These are a script, animate, set, an on* attribute, an external image, @import, an
            // external url in a style attribute, a url into another file in filter, and a quoted
            // one in a stylesheet.
            string[] contents = {
                "<script>alert(1)</script>", "<rect><animate attributeName='x'/></rect>", "<set attributeName='x' to='1'/>",
                "<rect onclick='x()'/>", "<image xlink:href='http://example.invalid/a.png'/>",
                "<style>@import 'a.css';</style>", "<rect style='fill:url(http://example.invalid/a)'/>", "<rect filter='url(a.svg#f)'/>", "<style>rect{fill:url( \"a.svg#p\" )}</style>"
            };
            foreach (string content in contents)
                Assert.Throws<InvalidDataException>(() => Read("width='10mm' height='10mm'", content));
            // Local fragment references and data URIs are allowed, so the read succeeds with the
            // declared 10 mm.
            Assert.Equal(10, Read("width='10mm' height='10mm'", "<use href='#a'/><image href='data:image/png;base64,AA=='/><rect style='fill:url(#g)' fill='url(#g)'/>").WidthMm);
            // A root element that is not SVG is refused, even with an explicit size.
            Assert.Throws<InvalidDataException>(() => SvgSource.Read(TestFiles.Write(folder, "html.svg", "<html xmlns='http://www.w3.org/1999/xhtml'/>"), 10, 10));
            // A width of 2001 mm is refused, and so is a percentage width with no height.
            Assert.Throws<InvalidDataException>(() => Read("width='2001mm' height='10mm'", ""));
            Assert.Throws<InvalidDataException>(() => Read("width='50%'", ""));
        }

        /// <summary>
        /// An export with an internal DTD of entities, an onload handler, a script, a foreignObject
        /// in a switch and a private data element, around one real rect.
        /// </summary>
        private const string Export = @"<?xml version='1.0' encoding='utf-8'?>
<!-- Generator: Adobe Illustrator 16.0.0, SVG Export Plug-In . SVG Version: 6.00 Build 0)  -->
<!DOCTYPE svg PUBLIC ""-//W3C//DTD SVG 1.1//EN"" ""http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd"" [
	<!ENTITY ns_extend ""http://ns.adobe.com/Extensibility/1.0/"">
	<!ENTITY ns_ai ""http://ns.adobe.com/AdobeIllustrator/10.0/"">
	<!ENTITY ns_graphs ""http://ns.adobe.com/Graphs/1.0/"">
]>
<svg version='1.1' xmlns:x='&ns_extend;' xmlns:i='&ns_ai;' xmlns:graph='&ns_graphs;' xmlns='http://www.w3.org/2000/svg'
	 xmlns:xlink='http://www.w3.org/1999/xlink' width='100px' height='50px' viewBox='0 0 100 50' onload='RunScript(evt);'>
<script type='text/ecmascript'>
	function RunScript(LoadEvent) { SVGDoc = LoadEvent.target.ownerDocument; try { top.applyScript(SVGDoc); } catch(e) {} }
</script>
<switch>
	<foreignObject requiredExtensions='&ns_ai;' x='0' y='0' width='1' height='1'>
		<i:pgfRef xlink:href='#adobe_illustrator_pgf'>
		</i:pgfRef>
	</foreignObject>
	<g i:extraneous='self'><rect id='drawing' width='10' height='10'/></g>
</switch>
<i:pgf id='adobe_illustrator_pgf'><![CDATA[eJzLSM3JyQcABiwCFQ==]]></i:pgf>
</svg>";

        [Fact]
        public void DesignApplicationExportLosesItsHelpersOnly()
        {
            L.Configure(new string[0]);
            SvgSource svg = SvgSource.Read(TestFiles.Write(folder, "export.svg", Export), 0, 0);
            Assert.Contains("id=\"drawing\"", svg.Markup);
            foreach (string helper in new[] { "script", "onload", "foreignObject", "pgf" })
                Assert.DoesNotContain(helper, svg.Markup);
            // 100px at 96 px per inch is 100 / 96 × 25.4 = 26.458333 mm.
            Assert.Equal(26.458333, svg.WidthMm, 6);
            string changed = Export.Replace("Graphs/1.0/", "Graphs/2.0/");
            // Changing one entity's text makes Read throw XmlException instead of reading the
            // file.
            Assert.Throws<XmlException>(() => SvgSource.Read(TestFiles.Write(folder, "changed.svg", changed), 0, 0));
        }
    }
}
