/*
 * Entry point that picks between the window and the command line. With no arguments the main form
 * opens. With arguments, the process attaches to the parent console, routes output through
 * auto-flushing writers, and hands the list to L.Configure; whatever it returns decides between
 * GUI, help, the legacy --convert path, or a parsed command. The exit code is 0 on success or from
 * the GUI, the command's own result otherwise, 2 for an ArgumentException and 1 for any other
 * exception.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SvgPdf
{
    static class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint processId);

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length > 0)
            {
                // uint.MaxValue is ATTACH_PARENT_PROCESS, so text written when the program is
                // launched from a console shows up in that console.
                AttachConsole(uint.MaxValue);
                // Redirected output is written as UTF-8 without a BOM so that files and pipes get
                // clean text; otherwise the console's own encoding is used.
                Encoding outputEncoding = Console.IsOutputRedirected
                    ? new UTF8Encoding(false)
                    : Console.OutputEncoding;
                Encoding errorEncoding = Console.IsErrorRedirected
                    ? new UTF8Encoding(false)
                    : Console.OutputEncoding;
                // AutoFlush makes each line appear at once instead of waiting for the process to
                // end.
                Console.SetOut(new StreamWriter(
                    Console.OpenStandardOutput(), outputEncoding) { AutoFlush = true });
                Console.SetError(new StreamWriter(
                    Console.OpenStandardError(), errorEncoding) { AutoFlush = true });

                try
                {
                    args = L.Configure(args);
                    // If nothing is left after configuration, the window opens just as it does
                    // with no arguments.
                    if (args.Length == 0)
                    {
                        Application.Run(new MainForm());
                        return 0;
                    }
                    // Help is printed only when the help switch is the sole argument.
                    if (args.Length == 1 && (args[0] == "--help" || args[0] == "-h" || args[0] == "/?"))
                    {
                        Console.WriteLine(CommandLine.Help);
                        return 0;
                    }
                    if (args[0] == "--convert")
                        return CommandLine.RunLegacy(args);

                    CommandOptions options = CommandLine.Parse(args);
                    if (options.Gui)
                    {
                        using (MainForm form = new MainForm())
                        {
                            form.ApplyStartupOptions(options);
                            Application.Run(form);
                        }
                        return 0;
                    }
                    // Main returns an int, so the async command is waited on synchronously on the
                    // STA thread.
                    return CommandLine.RunAsync(options).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(L.T("CHYBA: ") + ex.Message);
                    return ex is ArgumentException ? 2 : 1;
                }
            }
            Application.Run(new MainForm());
            return 0;
        }
    }
}
