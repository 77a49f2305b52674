/*
 * Launches a headless Edge or Chrome with a throwaway profile directory, reads the debugging port
 * the browser reports, and connects a WebSocket to a page target for DevTools protocol commands
 * sent as JSON. StartAsync must complete before CallAsync, CallManyAsync or EvaluateAsync, which
 * all share the one socket and the id counter. CallManyAsync sends a batch and matches replies by
 * id, and the other two wrap it. Dispose asks the browser to close, kills it if it lingers, and
 * deletes the profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SvgPdf {
    internal sealed class EdgeClient : IDisposable {
        private Process process;
        /// <summary>
        /// The length limit is raised to Int32.MaxValue so large protocol replies deserialize
        /// without hitting the serializer's default cap.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer {
            MaxJsonLength = Int32.MaxValue
        };
        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Each instance gets its own temp profile directory, with the GUID in "N" format as 32 hex
        /// digits and no hyphens. Dispose deletes it.
        /// </summary>
        private readonly string profile = Path.Combine(Path.GetTempPath(), "SvgPdf-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects the browser's stderr for startup error messages. It is locked on every access
        /// because ErrorDataReceived fires on another thread.
        /// </summary>
        private readonly StringBuilder startupErrors = new StringBuilder();
        /// <summary>
        /// Holds the last command id. It is incremented before each send, so the first command gets
        /// id 1.
        /// </summary>
        private int sequence;
        private bool disposed;

        /// <summary>
        /// Checks the three roots in order, and within each root Edge before Chrome. The first file
        /// found wins, and the method throws if none exists.
        /// </summary>
        public static string FindBrowser() {
            string programX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] roots = new string[] { programX86, programFiles, local };
            for (int i = 0; i < roots.Length; i++) {
                string root = roots[i];
                string edge = Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(edge)) return edge;
                string chrome = Path.Combine(root, @"Google\Chrome\Application\chrome.exe");
                if (File.Exists(chrome)) return chrome;
            }
            throw new InvalidOperationException(L.T("Není nalezen Microsoft Edge ani Google Chrome. Nainstalujte jeden z těchto prohlížečů."));
        }

        public async Task StartAsync() {
            Directory.CreateDirectory(profile);
            // With port 0 the browser picks a free port and writes it to DevToolsActivePort inside
            // the profile directory, which the loop below polls.
            process = Process.Start(new ProcessStartInfo {
                FileName = FindBrowser(),
                Arguments = "--headless=new --disable-gpu --no-first-run --no-default-browser-check --disable-extensions --disable-background-networking --disable-sync --no-proxy-server --remote-debugging-port=0 --remote-debugging-address=127.0.0.1 --user-data-dir=\"" + profile + "\" about:blank",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            process.ErrorDataReceived += new DataReceivedEventHandler(OnStandardError);
            process.BeginErrorReadLine();
            string portFile = Path.Combine(profile, "DevToolsActivePort");
            string port = null;
            // Polls every 100 ms up to 200 times, about 20 seconds. The file is trusted only once
            // it has at least two lines, and the port is the first line. An IOException is ignored
            // because the file may still be being written.
            for (int i = 0; i < 200; i++) {
                await Task.Delay(100).ConfigureAwait(false);
                try {
                    if (File.Exists(portFile)) {
                        string[] info = File.ReadAllLines(portFile);
                        if (info.Length >= 2) { port = info[0]; break; }
                    }
                }
                catch (IOException) { }
                // Only a nonzero exit ends polling early with the collected stderr. An exit with
                // code 0 keeps polling until the timeout.
                if (process.HasExited && process.ExitCode != 0) {
                    string details;
                    lock (startupErrors) details = startupErrors.ToString().Trim();
                    throw new InvalidOperationException(L.T("Prohlížeč se nepodařilo spustit (kód ") + process.ExitCode + "). " + details);
                }
            }
            if (port == null) throw new TimeoutException(L.T("Prohlížeč do 20 sekund neodpověděl."));

            string response;
            using (WebClient client = new WebClient()) {
                // A null proxy keeps the loopback request from being sent through a system proxy.
                client.Proxy = null;
                response = await client.DownloadStringTaskAsync("http://127.0.0.1:" + port + "/json/list").ConfigureAwait(false);
            }
            object[] targets = json.DeserializeObject(response) as object[];
            string webSocket = null;
            // Takes the webSocketDebuggerUrl of the first target whose type is "page" and ignores
            // the other targets.
            foreach (object item in targets) {
                var target = (System.Collections.Generic.Dictionary<string, object>)item;
                if ((string)target["type"] == "page") { webSocket = (string)target["webSocketDebuggerUrl"]; break; }
            }
            if (webSocket == null) throw new InvalidOperationException(L.T("Prohlížeč nevytvořil stránku pro převod."));

            using (CancellationTokenSource cancellation = new CancellationTokenSource(20000)) {
                await socket.ConnectAsync(new Uri(webSocket), cancellation.Token).ConfigureAwait(false);
            }
            // Enables the Page, DOM and CSS domains one after another, each awaited before the
            // next.
            await CallAsync("Page.enable", new { }).ConfigureAwait(false);
            await CallAsync("DOM.enable", new { }).ConfigureAwait(false);
            await CallAsync("CSS.enable", new { }).ConfigureAwait(false);
        }

        /// <summary>
        /// A null Data marks the end of the stream. Appending stops once 3000 characters are
        /// stored, so the last line can push the total slightly past that.
        /// </summary>
        private void OnStandardError(object sender, DataReceivedEventArgs e) {
            if (e.Data == null) return;
            lock (startupErrors) {
                if (startupErrors.Length < 3000) startupErrors.AppendLine(e.Data);
            }
        }

        /// <summary>
        /// Wraps the single parameter object in a one-element batch and returns that batch's only
        /// result.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> CallAsync(string method, object parameters) {
            var results = await CallManyAsync(method, new object[] { parameters }).ConfigureAwait(false);
            return results[0];
        }

        /// <summary>
        /// Sends every command first and then reads replies, with one 45-second limit for the whole
        /// batch. Results are added in arrival order, not parameter order: if ids 5 and 6 are sent
        /// and 6 answers first, its result is at index 0. Events and unknown ids are skipped. An
        /// error reply throws, and any replies still pending are abandoned.
        /// </summary>
        public async Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>> CallManyAsync(string method, object[] parameters) {
            var pending = new System.Collections.Generic.HashSet<int>();
            var results = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            using (CancellationTokenSource cancellation = new CancellationTokenSource(45000)) {
                foreach (object parameter in parameters) {
                    int id = Interlocked.Increment(ref sequence);
                    pending.Add(id);
                    byte[] data = Encoding.UTF8.GetBytes(json.Serialize(new { id = id, method = method, @params = parameter }));
                    await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancellation.Token).ConfigureAwait(false);
                }
                // Fragments of one message are received in 64 KiB chunks and joined in the stream
                // until EndOfMessage.
                byte[] buffer = new byte[65536];
                while (pending.Count > 0) {
                    using (MemoryStream message = new MemoryStream()) {
                        WebSocketReceiveResult result;
                        do {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation.Token).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close) throw new IOException(L.T("Spojení s prohlížečem bylo ukončeno."));
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        var data = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                        // Remove both checks and consumes the id, so a repeated reply with the
                        // same id is ignored.
                        if (data.ContainsKey("id") && pending.Remove(Convert.ToInt32(data["id"]))) {
                            if (data.ContainsKey("error")) throw new InvalidOperationException(method + ": " + json.Serialize(data["error"]));
                            results.Add((System.Collections.Generic.Dictionary<string, object>)data["result"]);
                        }
                    }
                }
            }
            return results;
        }

        public async Task<object> EvaluateAsync(string expression) {
            // awaitPromise resolves a returned promise, and returnByValue asks for the JSON value
            // rather than a remote object handle.
            var result = await CallAsync("Runtime.evaluate", new { expression = expression, awaitPromise = true, returnByValue = true }).ConfigureAwait(false);
            if (result.ContainsKey("exceptionDetails")) throw new InvalidOperationException(L.T("Kontrola SVG: ") + json.Serialize(result["exceptionDetails"]));
            var evaluated = (System.Collections.Generic.Dictionary<string, object>)result["result"];
            // Returns null when the evaluated result carries no value field.
            return evaluated.ContainsKey("value") ? evaluated["value"] : null;
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            // Browser.close is attempted only on an open socket, and the wait is capped at 2
            // seconds. The continuation reads the exception of a faulted call so that it counts as
            // observed.
            if (socket.State == WebSocketState.Open) {
                Task closing = CallAsync("Browser.close", new { });
                closing.ContinueWith(delegate (Task task) { GC.KeepAlive(task.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                try { closing.Wait(2000); } catch (AggregateException) { }
            }
            socket.Dispose();
            if (process != null) {
                try {
                    // Kills a browser that is still running and waits up to 3 seconds for it to
                    // exit. An InvalidOperationException from the process state checks is
                    // swallowed.
                    if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); }
                }
                catch (InvalidOperationException) { }
                process.Dispose();
            }
            // Deletion is retried up to 10 times with 150 ms pauses because the browser may still
            // hold files open. An access denial gives up at once.
            for (int i = 0; i < 10; i++) {
                try {
                    if (Directory.Exists(profile)) Directory.Delete(profile, true);
                    break;
                }
                catch (IOException) {
                    System.Threading.Thread.Sleep(150);
                }
                catch (UnauthorizedAccessException) { break; }
            }
        }
    }
}
