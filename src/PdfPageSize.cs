/*
 * Rewrites a one-page PDF so that its MediaBox and CropBox match a label size given in
 * millimetres, and does it by appending an incremental update while leaving the original bytes
 * untouched. It finds the single startxref and reads the classic xref table into a map from object
 * number to byte offset. It cuts each object's text out between consecutive offsets and picks the
 * one non-stream object that declares /Type /Page. A copy of that object with the new boxes is
 * appended, followed by a one-entry xref section and a trailer whose /Prev points back to the
 * original table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SvgPdf
{
    // Keep the physical SVG exact: set only this converted PDF's MediaBox and CropBox.
    internal static class PdfPageSize
    {
        public static byte[] SetExact(byte[] pdf, double widthMm, double heightMm)
        {
            // Latin-1 maps each byte to exactly one char, so string indices equal byte offsets and
            // re-encoding gives back identical bytes.
            Encoding enc = Encoding.GetEncoding(28591); // Latin-1 byte round trip
            string text = enc.GetString(pdf);
            // Exactly one startxref is required, so a file that already carries an incremental
            // update is refused.
            MatchCollection starts = Regex.Matches(text, @"startxref\s+(\d+)\s+%%EOF");
            if (starts.Count != 1) throw new InvalidDataException(L.T("Neočekávaná struktura PDF."));

            int startxref = int.Parse(starts[0].Groups[1].Value, CultureInfo.InvariantCulture);
            Dictionary<int, int> objects = new Dictionary<int, int>();
            string trailer;
            using (StringReader reader = new StringReader(text.Substring(startxref)))
            {
                // Only a classic xref table is accepted; a file using an xref stream fails here.
                if (reader.ReadLine() != "xref") throw new InvalidDataException(L.T("Nepodporovaná tabulka xref PDF."));
                for (string line = reader.ReadLine(); line != null && line != "trailer"; line = reader.ReadLine())
                {
                    // Each subsection header holds the first object number and an entry count,
                    // such as "0 12".
                    string[] hdr = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (hdr.Length != 2) throw new InvalidDataException(L.T("Neplatná tabulka PDF."));
                    int firstObj = int.Parse(hdr[0]), count = int.Parse(hdr[1]);
                    for (int i = 0; i < count; i++)
                    {
                        string row = reader.ReadLine();
                        // An entry without its line ending is "oooooooooo ggggg n": a 10-digit
                        // offset, a 5-digit generation, then the type letter at index 17.
                        if (row == null || row.Length < 18) throw new InvalidDataException(L.T("Neúplné PDF."));
                        if (row[17] == 'n')
                        {
                            // Only generation 0 is allowed, because the appended xref entry always
                            // writes generation 00000.
                            if (row.Substring(11, 5) != "00000")
                                throw new InvalidDataException(L.T("Neočekávaná generace PDF objektu."));
                            objects.Add(firstObj + i, int.Parse(row.Substring(0, 10), CultureInfo.InvariantCulture));
                        }
                    }
                }
                trailer = reader.ReadToEnd();
            }

            List<Tuple<int, string>> pages = new List<Tuple<int, string>>();
            // The xref offset is added as a sentinel so that the last object ends where the table
            // begins; with objects at 15 and 80 and startxref 300, the object at 80 spans bytes 80
            // to 299.
            int[] offsets = objects.Values.OrderBy(value => value).Concat(new[] { startxref }).ToArray();
            foreach (KeyValuePair<int, int> item in objects)
            {
                int next = offsets[Array.IndexOf(offsets, item.Value) + 1];
                string body = text.Substring(item.Value, next - item.Value);
                // Stream objects are skipped so that stream data cannot be taken for a page, and
                // the \b after Page keeps the /Pages tree node from matching.
                if (!Regex.IsMatch(body, @"\bstream[\r\n]") && Regex.IsMatch(body, @"/Type\s*/Page\b"))
                    pages.Add(Tuple.Create(item.Key, body));
            }
            if (pages.Count != 1) throw new InvalidDataException(L.T("PDF nemá právě jednu stránku; převod byl zastaven."));

            string pageBody = pages[0].Item2;
            // Only a MediaBox whose origin is 0 0 is recognised.
            Match box = Regex.Match(pageBody, @"/MediaBox\s*\[\s*0\s+0\s+([\d.]+)\s+([\d.]+)\s*\]");
            if (!box.Success) throw new InvalidDataException(L.T("Neočekávaný rozměr PDF stránky."));
            double oldW = double.Parse(box.Groups[1].Value, CultureInfo.InvariantCulture);
            double oldH = double.Parse(box.Groups[2].Value, CultureInfo.InvariantCulture);
            // Millimetres become PDF points at 72 per inch; 95 mm gives about 269.29 pt.
            double newW = widthMm * 72.0 / 25.4, newH = heightMm * 72.0 / 25.4;
            if (oldW < newW || oldH < newH) throw new InvalidDataException(L.T("Tiskový papír je menší než štítek."));

            Func<double, string> numbers = n => n.ToString("0.########", CultureInfo.InvariantCulture);
            // The new box keeps the page's top-left corner; on an A4 page of 595 x 842 with a 95 x
            // 100 mm label it is [0 558.54 269.29 842].
            string newBox = "[0 " + numbers(oldH - newH) + " " + numbers(newW) + " " + numbers(oldH) + "]";
            pageBody = pageBody.Remove(box.Index, box.Length).Insert(box.Index, "/MediaBox " + newBox + "\n/CropBox " + newBox);
            // A second match means the page already had its own CropBox, which would now appear
            // twice.
            if (Regex.Matches(pageBody, @"/CropBox\b").Count != 1)
                throw new InvalidDataException(L.T("Neočekávaný CropBox."));

            string root = Regex.Match(trailer, @"/Root\s+\d+\s+\d+\s+R").Value;
            // When the trailer has no /Info, this is empty and the new trailer simply leaves it
            // out.
            string info = Regex.Match(trailer, @"/Info\s+\d+\s+\d+\s+R").Value;
            Match size = Regex.Match(trailer, @"/Size\s+(\d+)");
            if (root.Length == 0 || !size.Success) throw new InvalidDataException(L.T("Neplatný trailer PDF."));

            using (MemoryStream outStream = new MemoryStream())
            {
                outStream.Write(pdf, 0, pdf.Length);
                // The newline separates the old %%EOF from the appended object header.
                byte[] separator = enc.GetBytes("\n");
                outStream.Write(separator, 0, separator.Length);

                // The rewritten body still starts with its own "N 0 obj" header, so this position
                // becomes its new xref offset.
                long offset = outStream.Position;
                byte[] page = enc.GetBytes(pageBody);
                outStream.Write(page, 0, page.Length);

                long xrefOffset = outStream.Position;
                // The update reuses the same object number, so /Size stays the same and /Prev lets
                // readers fall back to the original table for every other object.
                string update =
                    "xref\n" + pages[0].Item1 + " 1\n" +
                    offset.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n" +
                    "trailer\n<< /Size " + size.Groups[1].Value + " " + root + " " + info + " /Prev " + startxref +
                    " >>\nstartxref\n" + xrefOffset + "\n%%EOF\n";
                byte[] tail = enc.GetBytes(update);
                outStream.Write(tail, 0, tail.Length);
                return outStream.ToArray();
            }
        }
    }
}
