/*
 * Drives the agent's main window end to end against the local HTTP server started by Harness. The
 * tests cover the login card, login and logout, refused logins, the print worker, delivery of
 * saved reports, autostart from a saved token, and the autorun box with the tray menu. Each test
 * starts from wiped local storage through Open or Reset and works only through the visible
 * controls. Waits go through Until on server-side job state or on control state, not through fixed
 * delays. Spool files are compared against a snapshot taken before the run, because the spool
 * directory keeps files between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Cyvarix.PrintAgent.Tests.Harness;

namespace Cyvarix.PrintAgent.Tests {
    public class AgentTests {
        /// <summary>
        /// Template HTML for queued jobs; its dark bold text is what keeps the rendered bitmap from
        /// being blank.
        /// </summary>
        const string Label = "<div style='font:bold 40px sans-serif'>A-01-02</div>";

        [Fact]
        public void Start_shows_the_login_card() {
            using (var form = Open()) {
                Assert.Equal("百川云打印 · 请登录", form.Text);
                Assert.Equal("●  等待登录", form.Badge());
                // Open wipes storage, so this is the default address the form fills in when
                // nothing is saved.
                Assert.Equal("https://wms.example/", form.Box("服务器地址").Text);
                Assert.True(form.Button("登录工位").Visible);
            }
        }

        [Fact]
        public void Login_shows_the_printers_and_logout_returns_to_the_card() {
            using (var form = Open()) {
                form.LogIn();
                Assert.Equal("百川云打印 · station01", form.Text);
                Assert.Equal("●  已登录 · 待启动", form.Badge());
                // A successful login empties the password box, so the password does not stay in
                // the form.
                Assert.Equal("", form.Box("登录密码").Text);
                Assert.Contains("货位标签 (60×40mm)", form.Grid().Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["name"].Value));
                form.Button("退出登录").PerformClick(); Pump(100);
                Assert.Equal("百川云打印 · 请登录", form.Text);
            }
            // Logout clears only the token. The fresh form below reads back the server and account
            // from the same storage, since nothing is reset in between.
            Assert.Equal("", Storage.Load().Token);
            using (var form = new MainForm()) {
                Assert.Equal(Server, form.Box("服务器地址").Text);
                Assert.Equal("station01", form.Box("工位账号").Text);
            }
        }

        /// <summary>
        /// Each case must fail to log in: empty password, wrong password answered with 401, a plain
        /// HTTP address refused before any request, and a port with no listener. A null server
        /// means the harness server.
        /// </summary>
        [Theory]
        [InlineData(null, "", "请输入工位账号和登录密码")]
        [InlineData(null, "wrong", "服务器返回 401：账号或密码错误")]
        [InlineData("http://wms.example/", "pass0101", "服务地址须为 HTTPS")]
        [InlineData("http://127.0.0.1:1/", "pass0101", "无法连接服务器")]
        public void Login_refused_leaves_no_session(string server, string password, string logged) {
            using (var form = Open()) {
                form.LogIn(password: password, server: server);
                Assert.Contains(logged, form.LogText());
                Assert.Equal("百川云打印 · 请登录", form.Text);
                Assert.Equal("", Storage.Load().Token);
            }
        }

        [Fact]
        public void Worker_prints_mapped_jobs_and_reports_each_outcome() {
            // Snapshot of existing .prn files, so that only the files this test writes are counted
            // later.
            var before = Directory.GetFiles(Path.Combine(Spool, "LabelUSB"), "*.prn");
            using (var form = Open()) {
                form.LogIn();
                var queue = (DataGridViewComboBoxCell)form.QueueCell(2);
                Assert.DoesNotContain("LabelLPT", queue.Items.Cast<object>());
                // With no printer mapped to a queue, starting is refused and only a log line
                // appears.
                form.Button("开始接单").PerformClick(); Pump(100);
                Assert.Contains("请先为至少一台打印机选择本机 USB 打印队列", form.LogText());
                queue.Value = "LabelUSB";
                // Printer 2 is mapped and gets two jobs of different sizes. Printer 3 has no
                // mapping. The last job contains only white text, so it renders blank. The
                // expected outcomes are submitted, submitted, failed, failed.
                var jobs = new[] { Queue(2, Label), Queue(2, Label, 50, 30), Queue(3, Label, 40, 30), Queue(2, "<p style='color:white'>x</p>") };
                form.Button("开始接单").PerformClick();
                // Done once no job is still queued, claimed or started, meaning each has a final
                // report; rendering can be slow, so the limit is 90 seconds.
                Until(() => jobs.All(j => !new[] { "queued", "claimed", "started" }.Contains(State(j))), "jobs reported", 90);
                Assert.Equal("●  接单中", form.Badge());
                form.Button("停止接单").PerformClick();
                Until(() => form.Badge() == "●  已登录 · 待启动", "worker stopped");
                Assert.Equal(new[] { "submitted", "submitted", "failed", "failed" }, jobs.Select(State));
                Assert.Equal("未发送 USB：队列映射无效。", Job(jobs[2])["error"]);
                Assert.Equal("未发送 USB：模板渲染为空白，已阻止发送。", Job(jobs[3])["error"]);
                var printed = Directory.GetFiles(Path.Combine(Spool, "LabelUSB"), "*.prn").Except(before).OrderBy(f => f).Select(File.ReadAllBytes).ToArray();
                Assert.Equal(2, printed.Length);
                var text = Encoding.ASCII.GetString(printed[0]);
                // The job's 60×40 mm size reaches the printer commands, followed by the gap,
                // direction, reference and clear steps, then the bitmap, ending with one print
                // command.
                Assert.StartsWith("SIZE 60 mm,40 mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\nBITMAP 0,0,", text);
                Assert.EndsWith("\r\nPRINT 1,1\r\n", text);
                // At least one byte is neither 0xFF nor a carriage return, so the bitmap is not a
                // uniform fill.
                Assert.Contains(printed[0], b => b != 0xFF && b != (byte)'\r');
                form.Button("退出登录").PerformClick(); Pump(100);
                // Logging in again must restore printer 2's queue choice from saved settings.
                form.LogIn();
                Assert.Equal("LabelUSB", form.QueueCell(2).Value);
            }
        }

        [Fact]
        public void Start_delivers_pending_reports_and_keeps_undeliverable_ones() {
            // Logs in and claims a real job directly on the server, so the first receipt carries a
            // valid claim token and session.
            var login = Call("auth/login", new { username = "station01", password = "pass0101" });
            var token = (string)login["token"];
            var id = Queue(2, Label);
            var claim = (string)((Dictionary<string, object>)Call("jobs/claim", new { station = 1 }, token)["job"])["claim_token"];
            var state = new Settings { Server = Server, User = "station01", Station = 1 };
            state.Pending.Add(new Receipt { id = id, claim_token = claim, status = "uncertain", error = "发送阶段中断", server = Server, token = token, device = state.Device, station = 1 });
            // This receipt points at a port with no listener, so it can never be delivered.
            state.Pending.Add(new Receipt { id = 99, claim_token = "x", status = "failed", server = "http://127.0.0.1:1/", token = token, device = state.Device, station = 1 });
            using (var form = Open(state)) {
                // No login click happens here: opening the form on saved state is enough to resend
                // pending receipts.
                Until(() => State(id) == "uncertain", "pending report delivered");
                Until(() => form.LogText().Contains("任务 99 回报未送达"), "undeliverable report logged");
                // The delivered receipt is removed from storage and the undeliverable one is kept.
                Assert.Equal(new long[] { 99 }, Storage.Load().Pending.Select(r => r.id));
            }
        }

        [Fact]
        public void Autostart_signs_in_with_the_saved_token_and_takes_jobs() {
            var token = (string)Call("auth/login", new { username = "station01", password = "pass0101" })["token"];
            var state = new Settings { Server = Server, User = "station01", Station = 1, Token = token };
            state.Mapping["2"] = "LabelUSB";
            Reset(state);
            var id = Queue(2, Label);
            // Runs the built agent under mono with --autostart, using the saved token and mapping.
            // The job must print with no interaction, and the agent is killed in finally even when
            // the wait times out.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintAgent.exe");
            using (var agent = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --autostart") { UseShellExecute = false }))
                try { Until(() => State(id) == "submitted", "job printed with no click", 90); } finally { agent.Kill(); }
        }

        [Fact]
        public void Autorun_box_writes_the_run_value_and_the_tray_quits_only_when_stopped() {
            // Current-user Run key; the checkbox adds or removes the agent's value there.
            const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
            using (var form = Open()) {
                form.LogIn();
                var box = All<CheckBox>(form).Single();
                box.Checked = true;
                Assert.Equal("\"" + Application.ExecutablePath + "\" --autostart", Registry.GetValue(run, "Bft56PrintAgent", null));
                box.Checked = false;
                Assert.Null(Registry.GetValue(run, "Bft56PrintAgent", null));

                // Closing the window only hides it to the tray; the form is neither closed nor
                // disposed.
                form.Close(); Pump(100);
                Assert.False(form.Visible); Assert.False(form.IsDisposed);
                // The tray icon is private, so it is read by reflection. Menu item 0 shows the
                // window and item 1 quits.
                var menu = ((NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).ContextMenuStrip.Items;
                menu[0].PerformClick(); Pump(100);
                Assert.True(form.Visible);
                form.QueueCell(1).Value = "LabelUSB";
                form.Button("开始接单").PerformClick(); Pump(100);
                // Quitting from the tray is refused while the worker runs.
                menu[1].PerformClick(); Pump(100);
                Assert.Contains("请先停止接单，再退出。", form.LogText());
                Assert.False(form.IsDisposed);
                form.Button("停止接单").PerformClick();
                Until(() => form.Button("开始接单").Enabled, "worker stopped");
                // Calls the closing handler directly with a shutdown reason; the form must not
                // cancel it, even though an ordinary close only hides it.
                var ending = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { ending });
                Assert.False(ending.Cancel);
                // Subscribed before the final quit so that the close is observed.
                var closed = false; form.FormClosed += delegate { closed = true; };
                menu[1].PerformClick(); Pump(100);
                Assert.True(closed);
            }
        }
    }
}
