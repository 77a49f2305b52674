/*
 * Builds tiny PDFs by hand and checks PdfPageSize.SetExact. For the single page, SetExact keeps
 * the original bytes and appends an incremental update that gives the page an exact size anchored
 * at its top-left corner. It refuses any file it cannot update that way.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SvgPdf.Tests
{
    public class PdfPageSizeTests
    {
        /// <summary>
        /// Code page 28591 maps each char to one byte, so StringBuilder lengths equal the byte
        /// offsets written into the xref table.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// A PDF of the given objects, numbered from 1, with a classic xref table.
        /// </summary>
        private static byte[] Pdf(params string[] objects)
        {
            var text = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // The offset is taken before the object is appended, so each xref entry points at
                // its "n 0 obj" line.
                offsets.Add(text.Length);
                text.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = text.Length;
            // Entry 0 is the usual free-list head, so the section counts one more than the number
            // of objects.
            text.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) text.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
            text.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Latin1.GetBytes(text.ToString());
        }

        private static byte[] OnePage(string page)
        {
            return Pdf("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", page);
        }

        [Fact]
        public void AppendsAnUpdateThatCropsToTheTopLeftCorner()
        {
            byte[] original = OnePage("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] >>");
            // 95 × 100 mm is 269.29133858 × 283.46456693 pt; the top stays at 841.89, so the
            // bottom becomes 841.89 − 283.46456693 = 558.42543307.
            byte[] updated = PdfPageSize.SetExact(original, 95, 100);
            // The original file must survive byte for byte as the prefix of the result.
            Assert.Equal(original, updated.Take(original.Length));
            string update = Latin1.GetString(updated, original.Length, updated.Length - original.Length);
            // The file ends "startxref\nN\n%%EOF\n", so the split and reverse give "", "%%EOF", N,
            // and element 2 is the original xref offset.
            string startxref = Latin1.GetString(original).Split('\n').Reverse().ElementAt(2);
            Assert.Contains("/MediaBox [0 558.42543307 269.29133858 841.89]\n/CropBox [0 558.42543307 269.29133858 841.89]", update);
            // The update's xref lists one entry, object 3, the page that was rewritten.
            Assert.Contains("xref\n3 1\n", update);
            // /Prev chains the new trailer back to the original xref table.
            Assert.Contains("/Root 1 0 R  /Prev " + startxref + " >>", update);
        }

        [Fact]
        public void RefusesWhatItCannotUpdateExactly()
        {
            L.Configure(new string[0]);
            const string page = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] >>";
            byte[] twoPages = Pdf("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>", page, page);
            // Replacing the table header makes the file end in an xref stream instead of a classic
            // table.
            byte[] xrefStream = Latin1.GetBytes(Latin1.GetString(OnePage(page)).Replace("xref\n0 4", "4 0 obj\n<< /Type /XRef >>"));
            byte[] cropped = OnePage("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /CropBox [0 0 595.28 841.89] >>");
            byte[] small = OnePage("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 841.89] >>");
            // The four cases are two pages, an xref stream, a page that already has a CropBox, and
            // a page 200 pt wide, narrower than the 269.29 pt needed.
            foreach (byte[] pdf in new[] { twoPages, xrefStream, cropped, small })
                Assert.Throws<InvalidDataException>(() => PdfPageSize.SetExact(pdf, 95, 100));
        }
    }
}
