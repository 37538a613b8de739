/*
 * Turns print jobs, each an HTML label plus paper settings, into monochrome bitmap command streams
 * and writes them as RAW data to local USB print queues, with helpers for saved state and server
 * calls. Renderer.Render checks the paper and template limits, screenshots the label with headless
 * Edge at 203 dpi, thresholds the pixels into a packed 1-bit raster and wraps it in SIZE, GAP,
 * BITMAP and PRINT commands. RawPrinter.Send then hands those bytes to the spooler. Storage keeps
 * Settings encrypted for the current Windows user under a local app-data folder, which Renderer
 * also uses for temporary render-* folders. Api posts JSON with a bearer token and device header,
 * turning non-2xx answers into ApiException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cyvarix.PrintAgent {
    /// <summary>
    /// Render accepts a printer only with dpi 203, width 20–104 mm, height 20–500 mm and gap 0–25.4
    /// mm, and it must be at least as wide and tall as the Document.
    /// </summary>
    public sealed class Printer { public int id; public string name; public double width_mm; public double height_mm; public double gap_mm; public int dpi; public string purpose; }
    public sealed class Document { public string html; public double width_mm; public double height_mm; }
    public sealed class Job { public long id; public string claim_token; public Document document; public Printer printer; }
    public sealed class Receipt { public long id; public string claim_token; public string status; public string error; public string server; public string token; public string device; public long station; }
    public sealed class Audit { public long id; public string server; public long station; public string status; public string updated_at; }
    public sealed class Settings {
        /// <summary>
        /// Device gets a new 32-hex-digit id whenever a Settings is constructed, as when Load finds
        /// no file, so the id stays stable only after Save has written it.
        /// </summary>
        public string Server = "https://wms.example/"; public long Station; public string User = string.Empty; public string Token = string.Empty; public string Device = Guid.NewGuid().ToString("N");
        public Dictionary<string,string> Mapping = new Dictionary<string,string>(); public List<Receipt> Pending = new List<Receipt>(); public List<string> Sent = new List<string>(); public List<Audit> History = new List<Audit>();
    }
    static class Program {
        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread] static void Main() {
            // With initiallyOwned true, created comes back false when another process already
            // holds the mutex; the Local prefix scopes it to the current logon session, so a
            // second start in that session exits.
            bool created; using (var mutex = new Mutex(true, "Local\\Bft56PrintAgent", out created)) {
                if (!created) { MessageBox.Show("打印客户端已在运行，请查看系统托盘。"); return; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // Any exception escaping the message loop ends the program after showing a
                // message.
                try { Application.Run(new MainForm()); }
                catch (Exception) { MessageBox.Show("客户端无法启动。请检查本地配置权限；不要删除发送记录后直接重试打印。"); }
            }
        }
    }
    static class Storage {
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bft56PrintAgent");
        /// <summary>
        /// 24 * 1024 * 1024 = 25,165,824 characters; Api also uses this value as its response
        /// buffer limit.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024 };
        /// <summary>
        /// DPAPI with CurrentUser scope means a file written by another Windows user or machine
        /// cannot be unprotected and throws; a corrupt file also throws, as nothing here catches
        /// it.
        /// </summary>
        internal static Settings Load() { var path = Path.Combine(Root, "state.dat"); if (!File.Exists(path)) return new Settings(); return Json.Deserialize<Settings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))); }
        /// <summary>
        /// Bytes go to a .new file, are flushed to disk and then swapped in with File.Replace, so a
        /// crash mid-write leaves the old state intact; the first save has nothing to replace and
        /// uses Move.
        /// </summary>
        internal static void Save(Settings state) { Directory.CreateDirectory(Root); var path = Path.Combine(Root, "state.dat"); var temp = path + ".new"; var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(state)), null, DataProtectionScope.CurrentUser); using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
    }
    /// <summary>
    /// Status holds the HTTP status code, so callers can tell server answers apart from other
    /// failures.
    /// </summary>
    sealed class ApiException : Exception { internal readonly int Status; internal ApiException(int status, string message) : base(message) { Status = status; } }
    sealed class Api : IDisposable {
        readonly HttpClient client; internal Api(string server, string token, string device) {
            // Since && binds tighter than ||, a URL is refused unless it is https, or http on a
            // loopback host; user info, query and fragment are refused too. The added trailing
            // slash matters: a base ending in /api becomes /api/, so Post of jobs resolves to
            // /api/jobs rather than replacing the api segment.
            Uri uri; if (!Uri.TryCreate(server.TrimEnd('/') + "/", UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidOperationException("服务地址须为 HTTPS；本机联调可使用 http://127.0.0.1:8000。");
            // Redirects are not followed, so a 3xx reaches the caller as is.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = Storage.Json.MaxJsonLength };
            // Without a token no Authorization header is sent at all.
            if (!string.IsNullOrEmpty(token)) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            client.DefaultRequestHeaders.Add("X-Print-Device", device);
        }
        /// <summary>
        /// Posts the body as JSON. A status outside 2xx throws ApiException with the server's error
        /// message, or the reason phrase when the answer carries none.
        /// </summary>
        internal async Task<Dictionary<string, object>> Post(string path, object body) {
            // path is resolved against BaseAddress, so it should be relative.
            using (var content = new StringContent(Storage.Json.Serialize(body), Encoding.UTF8, "application/json")) using (var response = await client.PostAsync(path, content)) {
                var text = await response.Content.ReadAsStringAsync(); Dictionary<string, object> answer = null;
                // A body that is not JSON is ignored here so a failing status can still fall back
                // to the reason phrase; on a 2xx it leads to the invalid-response error below.
                try { answer = Storage.Json.Deserialize<Dictionary<string, object>>(text); } catch (Exception) { }
                // For example, a 409 with an error field of x throws ApiException(409, x), while a
                // 502 with an HTML page throws ApiException(502) carrying the reason phrase.
                object error; if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, answer != null && answer.TryGetValue("error", out error) && error != null ? Convert.ToString(error) : response.ReasonPhrase);
                if (answer == null) throw new InvalidOperationException("服务器响应无效。"); return answer;
            }
        }
        public void Dispose() { client.Dispose(); }
    }
    static class Renderer {
        /// <summary>
        /// Skips folders whose part after the seven characters of render- is not a 32-hex-digit
        /// Guid; folders still locked are left for a later call.
        /// </summary>
        internal static void Cleanup() { if (!Directory.Exists(Storage.Root)) return; foreach (var directory in Directory.GetDirectories(Storage.Root, "render-*")) { Guid id; if (!Guid.TryParseExact(Path.GetFileName(directory).Substring(7), "N", out id)) continue; try { Directory.Delete(directory, true); } catch { } } }
        /// <summary>
        /// Checks the 32-bit and 64-bit program folders and then the per-user install folder, and
        /// throws if none holds msedge.exe.
        /// </summary>
        static string EdgePath() { foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) { var path = Path.Combine(root, "Microsoft\\Edge\\Application\\msedge.exe"); if (File.Exists(path)) return path; } throw new InvalidOperationException("请先安装 Microsoft Edge。"); }
        internal static byte[] Render(Job job) {
            var p = job.printer; var d = job.document; if (p == null || d == null || p.dpi != 203 || d.width_mm < 20 || d.width_mm > 104 || d.height_mm < 20 || d.height_mm > 500 || p.gap_mm < 0 || p.gap_mm > 25.4 || p.width_mm < 20 || p.width_mm > 104 || p.height_mm < 20 || p.height_mm > 500 || d.width_mm > p.width_mm || d.height_mm > p.height_mm) throw new InvalidOperationException("纸张参数无效：仅支持 203dpi、宽 20–104mm、高 20–500mm、间隙 0–25.4mm，纸张宽高均须不小于模板。");
            if (string.IsNullOrWhiteSpace(d.html) || d.html.Length > 16 * 1024 * 1024) throw new InvalidOperationException("模板为空或过大。");
            // Sizes in dots at 203 dpi: 50 mm gives 50 * 203 / 25.4 = 399.6, rounded to 400; 30 mm
            // gives 239.76, rounded to 240.
            var width = (int)Math.Round(d.width_mm * 203.0 / 25.4); var height = (int)Math.Round(d.height_mm * 203.0 / 25.4); var directory = Path.Combine(Storage.Root, "render-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
            try {
                // Inner policy allows only inline styles and data: images and fonts, blocking
                // scripts, frames, forms and every network fetch.
                const string csp = "default-src 'none'; img-src data:; style-src 'unsafe-inline'; font-src data:; script-src 'none'; frame-src 'none'; connect-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'";
                // The iframe is sized in CSS pixels at 96 per inch and zoomed by 203/96 ≈ 2.1146,
                // so one CSS millimetre spans 203/25.4 screen pixels; 50 mm is 188.98 px, zoomed
                // to about 399.6. Invariant culture keeps a dot as the decimal separator.
                var wrapper = "<!doctype html><html><head><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:; frame-src 'self'\"><style>html,body{margin:0;padding:0;background:white;overflow:hidden}iframe{border:0;display:block;width:" + (d.width_mm * 96.0 / 25.4).ToString("0.########", CultureInfo.InvariantCulture) + "px;height:" + (d.height_mm * 96.0 / 25.4).ToString("0.########", CultureInfo.InvariantCulture) + "px;zoom:" + (203.0 / 96.0).ToString("0.########", CultureInfo.InvariantCulture) + ";}</style></head><body><iframe sandbox src='label.html'></iframe></body></html>";
                // The template sits between reset styles and trailing overrides; the later block
                // wins for the barcode, QR, image and element rules.
                var inner = "<!doctype html><meta charset='utf-8'><meta http-equiv='Content-Security-Policy' content=\"" + csp + "\"><style>html,body{margin:0!important;padding:0!important;background:white}*{animation:none!important;transition:none!important}</style>" + d.html + "<style>.print-barcode,.print-qrcode,.print-image{white-space:normal!important}.print-element svg,.print-element img{display:block!important}</style>";
                // The inner document is HTML-encoded into srcdoc so it fits inside one attribute;
                // the bare sandbox attribute gives it no script rights and a unique origin.
                wrapper = wrapper.Replace("src='label.html'", "srcdoc=\"" + WebUtility.HtmlEncode(inner) + "\"");
                File.WriteAllText(Path.Combine(directory, "index.html"), wrapper, new UTF8Encoding(false)); var png = Path.Combine(directory, "label.png");
                // JavaScript is off, every host name fails to resolve and no proxy is used, so the
                // page cannot load anything remote. The window is at least 500 by 500 and the
                // profile lives inside the temporary folder that is deleted afterwards.
                var psi = new ProcessStartInfo(EdgePath(), "--headless --disable-gpu --no-first-run --disable-extensions --disable-background-networking --disable-sync --disable-javascript --hide-scrollbars --force-device-scale-factor=1 --host-resolver-rules=\"MAP * ~NOTFOUND\" --no-proxy-server --virtual-time-budget=3000 --run-all-compositor-stages-before-draw --window-size=" + Math.Max(500, width) + "," + Math.Max(500, height) + " --user-data-dir=\"" + Path.Combine(directory, "profile") + "\" --screenshot=\"" + png + "\" \"" + new Uri(Path.Combine(directory, "index.html")).AbsoluteUri + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                // Polls every 100 ms for up to 30 s until the screenshot opens and covers width by
                // height; read errors from a half-written file are ignored. A browser still
                // running 2 s later has its process tree killed.
                using (var process = Process.Start(psi)) { var timer = Stopwatch.StartNew(); var rendered = false; while (timer.ElapsedMilliseconds < 30000) { if (File.Exists(png)) try { using (var image = new Bitmap(png)) rendered = image.Width >= width && image.Height >= height; } catch (ArgumentException) { } catch (IOException) { } if (rendered) break; Thread.Sleep(100); } if (!process.HasExited && !process.WaitForExit(2000)) { var kill = new ProcessStartInfo("taskkill.exe", "/PID " + process.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true }; using (var killer = Process.Start(kill)) killer.WaitForExit(5000); } if (!rendered) throw new InvalidOperationException("Edge 未生成完整标签截图（退出码：" + (process.HasExited ? process.ExitCode.ToString() : "未退出") + "）。请检查 Edge 是否能正常启动。"); }
                using (var bitmap = new Bitmap(png)) {
                    // rowBytes rounds up: 400 dots give 50 bytes, 401 give 51. The raster starts
                    // all 0xFF, meaning no ink, and only the top-left width by height area of the
                    // larger screenshot is read.
                    if (bitmap.Width < width || bitmap.Height < height) throw new InvalidOperationException("渲染尺寸不完整。"); int rowBytes = (width + 7) / 8; var raster = Enumerable.Repeat((byte)0xFF, rowBytes * height).ToArray(); bool ink = false;
                    // Weights 299/587/114 are luma times 1000, so dark means luma below 160: pure
                    // red gives 76,245 and prints, grey 160 gives exactly 160,000 and does not.
                    // Dark pixels clear their bit MSB first; x = 9 lands in byte 1 with mask 0x40.
                    for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) { var color = bitmap.GetPixel(x, y); if (color.R * 299 + color.G * 587 + color.B * 114 < 160000) { raster[y * rowBytes + x / 8] &= (byte)~(0x80 >> x % 8); ink = true; } }
                    // An all-white result is refused so an empty label is not sent.
                    if (!ink) throw new InvalidOperationException("模板渲染为空白，已阻止发送。");
                    // SIZE and GAP use the printer's paper, not the document size; BITMAP takes
                    // origin, width in bytes, height in dots and mode 0, and the raw raster bytes
                    // follow directly after the trailing comma.
                    var header = string.Format(CultureInfo.InvariantCulture, "SIZE {0:0.###} mm,{1:0.###} mm\r\nGAP {2:0.###} mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\nBITMAP 0,0,{3},{4},0,", p.width_mm, p.height_mm, p.gap_mm, rowBytes, height);
                    // The tail closes the binary data and issues the print command.
                    using (var stream = new MemoryStream()) { var head = Encoding.ASCII.GetBytes(header); stream.Write(head, 0, head.Length); stream.Write(raster, 0, raster.Length); var tail = Encoding.ASCII.GetBytes("\r\nPRINT 1,1\r\n"); stream.Write(tail, 0, tail.Length); return stream.ToArray(); }
                }
            } finally { try { Directory.Delete(directory, true); } catch { } }
        }
    }
    static class RawPrinter {
        /// <summary>
        /// Spooler entry points for Send's open, start document, start page, write, end page, end
        /// document and close sequence.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);
        /// <summary>
        /// Laid out as the level-1 document info; a null output sends to the printer's port, and
        /// type RAW makes the spooler pass the bytes to the device without rendering them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] class DocInfo { [MarshalAs(UnmanagedType.LPWStr)] public string name = "syriria - 仓库标签"; [MarshalAs(UnmanagedType.LPWStr)] public string output; [MarshalAs(UnmanagedType.LPWStr)] public string type = "RAW"; }
        /// <summary>
        /// Lists only printers marked local whose port name starts with USB, so network and virtual
        /// queues are left out.
        /// </summary>
        internal static string[] UsbQueues() { var names = new List<string>(); using (var searcher = new ManagementObjectSearcher("SELECT Name, PortName, Local FROM Win32_Printer")) using (var results = searcher.Get()) foreach (ManagementObject item in results) using (item) { var port = Convert.ToString(item["PortName"]); if (Convert.ToBoolean(item["Local"]) && port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) names.Add(Convert.ToString(item["Name"])); } return names.ToArray(); }
        internal static void Send(string queue, byte[] data) {
            // doc and page track which spooler stages are open so the finally block closes exactly
            // those.
            IntPtr handle; if (!OpenPrinter(queue, out handle, IntPtr.Zero)) throw new InvalidOperationException("无法打开打印队列。"); bool doc = false, page = false;
            // Each flag is cleared right after its End call, before the result is checked, so a
            // failed end is not retried in finally. A short write counts as failure even when
            // WritePrinter returns true.
            try { if (StartDocPrinter(handle, 1, new DocInfo()) == 0) throw new InvalidOperationException("无法建立打印任务。"); doc = true; if (!StartPagePrinter(handle)) throw new InvalidOperationException("无法开始打印页面。"); page = true; int written; if (!WritePrinter(handle, data, data.Length, out written) || written != data.Length) throw new InvalidOperationException("RAW 写入未完整确认。"); var pageEnded = EndPagePrinter(handle); page = false; if (!pageEnded) throw new InvalidOperationException("页面结束未确认。"); var docEnded = EndDocPrinter(handle); doc = false; if (!docEnded) throw new InvalidOperationException("队列提交未确认。"); }
            finally { if (page) EndPagePrinter(handle); if (doc) EndDocPrinter(handle); ClosePrinter(handle); }
        }
    }
}
