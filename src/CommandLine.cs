/*
 * Turns the program's arguments into options and runs conversion without the window, either as a
 * batch or as one exact file. Parse walks the arguments once and fills a CommandOptions. RunAsync
 * expands the input through CollectFiles, picks the destination folder, and converts each file in
 * turn with one Converter that is started once. A failing file is counted, and the batch goes on
 * to the next one. RunLegacy converts a single file to a given path and blocks until it is done.
 * Mistakes in the arguments surface as ArgumentException with translated text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SvgPdf
{
    internal sealed class CommandOptions
    {
        /// <summary>
        /// Input stays null when only --gui is given; Parse accepts that case and requires an input
        /// in every other case.
        /// </summary>
        public string Input, Output;
        /// <summary>
        /// Millimetres; 0 means "from the drawing", as SvgSource.Read takes it.
        /// </summary>
        public double Width, Height;
        /// <summary>
        /// Either --width or --height sets HasSize, and the dimension that was not given stays 0,
        /// so "--width 50" alone asks for 50 × 0 mm; without HasSize, RunAsync uses 95 × 100 mm.
        /// </summary>
        public bool HasSize, Recursive, Gui;
    }

    internal static class CommandLine
    {
        /// <summary>
        /// A property, so that it is translated after L.Configure has set the language.
        /// </summary>
        public static string Help
        {
            get
            {
                return L.T("Použití:\n" +
                    "  SvgPdf.exe                     otevře okno\n" +
                    "  SvgPdf.exe <SVG nebo složka> [--output <složka>] [--width <mm>] [--height <mm>] [--recursive]\n" +
                    "  SvgPdf.exe --gui [<SVG nebo složka>] [volby]\n" +
                    "  SvgPdf.exe --convert <vstup.svg> <výstup.pdf> [<šířka mm> <výška mm>]\n" +
                    "  SvgPdf.exe --help\n" +
                    "Před každou formu lze přidat --lang cs|en (jazyk výpisů a okna).\n\n" +
                    "  --output <složka>  cílová složka; bez ní složka PDF vedle vstupu\n" +
                    "  --width, --height  rozměr stránky v mm; bez nich 95 × 100 mm, 0 = podle SVG\n" +
                    "  --recursive        převede i SVG v podsložkách\n" +
                    "  --gui              otevře okno se zadanými soubory a volbami\n" +
                    "  --convert          převede jeden soubor přesně do zadané cesty\n" +
                    "Existující PDF se nepřepisují.\n\n" +
                    "Návratové kódy: 0 vše převedeno, 1 chyba převodu, 2 chybné argumenty.");
            }
        }

        public static CommandOptions Parse(string[] args)
        {
            CommandOptions options = new CommandOptions();
            // Options and the input may come in any order; an option that takes a value reads the
            // next argument through Value, which also moves i past it.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--output") options.Output = Value(args, ref i);
                else if (args[i] == "--width") { options.Width = Number(Value(args, ref i)); options.HasSize = true; }
                else if (args[i] == "--height") { options.Height = Number(Value(args, ref i)); options.HasSize = true; }
                else if (args[i] == "--recursive") options.Recursive = true;
                else if (args[i] == "--gui") options.Gui = true;
                else if (args[i].StartsWith("-")) throw new ArgumentException(L.T("Neznámá volba: ") + args[i]);
                else if (options.Input != null) throw new ArgumentException(L.T("Zadejte jen jeden vstup: ") + args[i]);
                else options.Input = args[i];
            }
            // The check runs after the loop, so "--gui" counts wherever it stands, before or after
            // the input.
            if (options.Input == null && !options.Gui) throw new ArgumentException(L.T("Chybí vstupní SVG nebo složka."));
            return options;
        }

        private static string Value(string[] args, ref int i)
        {
            // The pre-increment moves i onto the value; when the option was the last argument,
            // args[i - 1] names it in the message, as with "a.svg --output".
            if (++i >= args.Length) throw new ArgumentException(L.T("Chybí hodnota volby ") + args[i - 1]);
            return args[i];
        }

        /// <summary>
        /// Only finite numbers of zero or more, in invariant culture, pass; 0 itself is accepted,
        /// so a page size can be left to the drawing.
        /// </summary>
        private static double Number(string value)
        {
            double number;
            // NumberStyles.Float takes no thousands separator, so "1,5" is refused rather than
            // read as 15.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                double.IsNaN(number) || double.IsInfinity(number) || number < 0)
                throw new ArgumentException(L.T("Neplatné číslo: ") + value);
            return number;
        }

        /// <summary>
        /// A folder gives its own .svg files first, then, when recursive, its subfolders' in the
        /// order of MainForm.EnumerateFolder.
        /// </summary>
        public static string[] CollectFiles(string input, bool recursive)
        {
            // An existing file is returned as it is, whatever its extension, and only folders are
            // filtered.
            if (File.Exists(input)) return new[] { input };
            if (!Directory.Exists(input)) throw new ArgumentException(L.T("Vstup neexistuje: ") + input);
            if (recursive) return MainForm.EnumerateFolder(input).ToArray();
            // Only the top folder is searched, and the extension is compared ignoring case, so
            // "A.SVG" is included; an empty folder gives an empty array, which RunAsync reports
            // with exit code 1.
            return Directory.EnumerateFiles(input, "*", SearchOption.TopDirectoryOnly)
                .Where(file => string.Equals(Path.GetExtension(file), ".svg", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public static async Task<int> RunAsync(CommandOptions options)
        {
            // Collecting first means a missing input throws ArgumentException before any converter
            // is started.
            string[] inputs = CollectFiles(options.Input, options.Recursive);
            // Like the window, the default destination is the "PDF" folder beside the input.
            string input = Path.GetFullPath(options.Input);
            // For example, an input of /x/a.svg writes to /x/PDF, and an input folder /x also
            // writes to /x/PDF; --output replaces this choice as given.
            string output = options.Output ?? Path.Combine(Directory.Exists(input) ? input : Path.GetDirectoryName(input), "PDF");
            int succeeded = 0, failed = 0;
            Stopwatch started = Stopwatch.StartNew();
            using (Converter engine = new Converter())
            {
                // One converter is started once, reused for every file, and disposed only after
                // the loop.
                await engine.StartAsync().ConfigureAwait(false);
                foreach (string file in inputs)
                {
                    try
                    {
                        // Choosing the target sits inside the try, so a failure there, like a
                        // failed conversion, counts against this file only.
                        string target = MainForm.FreeOutputPath(output, file);
                        // Without --width or --height every page is 95 × 100 mm; with them, any
                        // dimension left at 0 is passed on as 0.
                        await engine.ConvertAsync(file, target, options.HasSize ? options.Width : 95, options.HasSize ? options.Height : 100).ConfigureAwait(false);
                        Console.WriteLine(new L.Message("Hotovo: {0}", Path.GetFileName(target)));
                        succeeded++;
                    }
                    catch (Exception error)
                    {
                        // Errors go to standard error with the input path in front, which keeps
                        // standard output for progress and the summary.
                        Console.Error.WriteLine(file + ": " + error.Message);
                        failed++;
                    }
                }
            }
            Console.WriteLine(new L.Message("{0}: {1} PDF, {2} chyb · {3:0.0} s", new L.Message("Dokončeno"), succeeded, failed, started.Elapsed.TotalSeconds));
            // Success needs no failures and at least one converted file: 2 converted and 1 failed
            // gives 1, and an empty folder also gives 1.
            return failed == 0 && succeeded > 0 ? 0 : 1;
        }

        public static int RunLegacy(string[] args)
        {
            // args[0] is the --convert switch itself, so the valid counts are 3 (input and output)
            // and 5 (with both sizes); 4 is refused.
            if (args.Length != 3 && args.Length != 5)
                throw new ArgumentException(L.T("Použití: --convert <vstup.svg> <výstup.pdf> [<šířka mm> <výška mm>]"));
            double width = args.Length == 5 ? Number(args[3]) : 95, height = args.Length == 5 ? Number(args[4]) : 100;
            using (Converter engine = new Converter())
            {
                // Blocks on the async calls, so a conversion error propagates to the caller
                // instead of being counted, and 0 is returned only after a completed conversion.
                engine.StartAsync().GetAwaiter().GetResult();
                engine.ConvertAsync(args[1], args[2], width, height).GetAwaiter().GetResult();
            }
            return 0;
        }
    }
}
