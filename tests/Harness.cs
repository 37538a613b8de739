/*
 * Starts the Python server script from stubs/ once, on a port the system chooses. It gives tests
 * helpers to call the server's API and to queue and inspect jobs. It also wipes the agent's local
 * storage and drives MainForm through its controls. Controls are found by walking the control tree
 * by type, text or accessible name. Pump and Until keep the WinForms message loop running on the
 * test thread while waiting, which lets the form's asynchronous work finish. Parallel test runs
 * are disabled because every test shares storage, the server, the registry and the spool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Cyvarix.PrintAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvarix.PrintAgent.Tests {
    /// <summary>
    /// The warehouse server stand-in of stubs/ on a free port, started once for all tests, and
    /// the agent's window driven as a user would.
    /// </summary>
    static class Harness {
        internal static readonly string Stubs = FindStubs();
        /// <summary>
        /// Folder the print queues write .prn files into, one subfolder per queue name; it is null
        /// when the variable is unset.
        /// </summary>
        internal static readonly string Spool = Environment.GetEnvironmentVariable("PRINT_SPOOL");
        /// <summary>
        /// Lazy, so the server starts on the first read of Server and only once.
        /// </summary>
        static readonly Lazy<string> server = new Lazy<string>(StartServer);
        internal static string Server => server.Value;
        static readonly HttpClient http = new HttpClient();

        static string FindStubs() {
            // Walks up from the test binary folder to the first ancestor that holds
            // stubs/wms_server.py.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "wms_server.py"))) return Path.Combine(dir.FullName, "stubs");
            throw new InvalidOperationException("stubs/ not found");
        }
        static string StartServer() {
            var process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "wms_server.py") + "\" --port 0") { UseShellExecute = false, RedirectStandardOutput = true });
            AppDomain.CurrentDomain.ProcessExit += delegate { try { process.Kill(); } catch { } };
            // The script's first output line must end with its base URL. Tests append paths such
            // as auth/login directly to it, so that URL must end with a slash.
            return process.StandardOutput.ReadLine().Split(' ').Last();
        }
        /// <summary>
        /// GET when body is null, otherwise POST as JSON. The call blocks on the result, and the
        /// response body is parsed whatever the status code.
        /// </summary>
        internal static Dictionary<string, object> Call(string path, object body, string token = null) {
            var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Server + path);
            if (body != null) request.Content = new StringContent(Storage.Json.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            return Storage.Json.Deserialize<Dictionary<string, object>>(http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }
        internal static long Queue(int printer, string html, double width = 60, double height = 40) => Convert.ToInt64(Call("admin/jobs", new { printer_id = printer, html, width_mm = width, height_mm = height })["id"]);
        /// <summary>
        /// Fetches the whole job list; Single throws unless exactly one job has the id.
        /// </summary>
        internal static Dictionary<string, object> Job(long id) => ((System.Collections.IEnumerable)Call("admin/jobs", null)["jobs"]).Cast<Dictionary<string, object>>().Single(j => Convert.ToInt64(j["id"]) == id);
        internal static string State(long id) => (string)Job(id)["state"];

        /// <summary>A fresh local state (or the given one) and the window shown on it.</summary>
        internal static void Reset(Settings state) {
            // Deletes the entire storage root, so a null state leaves the form to start with its
            // defaults.
            if (Directory.Exists(Storage.Root)) Directory.Delete(Storage.Root, true);
            if (state != null) Storage.Save(state);
        }
        internal static MainForm Open(Settings state = null) {
            Reset(state);
            // Lets the form's awaits resume on this thread, where Pump and Until run them through
            // DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm(); form.Show(); Pump(200); return form;
        }
        internal static void Pump(int milliseconds) { var timer = Stopwatch.StartNew(); while (timer.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); } }
        internal static void Until(Func<bool> done, string what, int seconds = 30) {
            var timer = Stopwatch.StartNew();
            // Polls every 20 ms and throws a TimeoutException named by what once the limit passes.
            while (!done()) { if (timer.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what); Application.DoEvents(); Thread.Sleep(20); }
        }
        /// <summary>
        /// Depth-first over all nested controls, leaving out the root itself.
        /// </summary>
        internal static IEnumerable<T> All<T>(Control root) where T : Control => root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c)));
        internal static Button Button(this MainForm form, string text) => All<Button>(form).Single(b => b.Text == text);
        internal static TextBox Box(this MainForm form, string name) => All<TextBox>(form).Single(b => b.AccessibleName == name);
        internal static string Badge(this MainForm form) => All<StatusLabel>(form).Single().Text;
        internal static string LogText(this MainForm form) => All<SmoothLog>(form).Single().Text;
        internal static DataGridView Grid(this MainForm form) => All<DataGridView>(form).Single();
        /// <summary>
        /// Row lookup compares the id cell as int, so the grid must hold ints in that column.
        /// </summary>
        internal static DataGridViewCell QueueCell(this MainForm form, int printer) => form.Grid().Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells["id"].Value == printer).Cells["queue"];

        internal static void LogIn(this MainForm form, string user = "station01", string password = "pass0101", string server = null) {
            form.Box("服务器地址").Text = server ?? Server; form.Box("工位账号").Text = user; form.Box("登录密码").Text = password;
            // The 300 ms pump comes before waiting for the login button to be enabled again, which
            // marks the answer.
            form.Button("登录工位").PerformClick(); Pump(300); Until(() => form.Button("登录工位").Enabled, "login answered");
        }
    }
}
