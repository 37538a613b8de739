using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cyvarix.PrintAgent {
    sealed partial class MainForm : Form {
        readonly Button logout = new ActionButton { Text = "退出登录", Visible = false };

        readonly Settings state;
        readonly TextBox server = new TextBox(), user = new TextBox();
        readonly TextBox password = new TextBox { UseSystemPasswordChar = true };
        readonly Button login = new ActionButton { Text = "登录" }, start = new ActionButton { Text = "启动" }, stop = new ActionButton { Text = "停止", Enabled = false };
        TableLayoutPanel loginFields;
        readonly CheckBox autorun = new CheckBox { Text = "登录 Windows 后自动启动并接单", AutoSize = true };
        readonly DataGridView grid = new DataGridView { AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, Height = 180, Dock = DockStyle.Fill };
        readonly SmoothLog log = new SmoothLog { Dock = DockStyle.Fill };
        readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "百川云打印", Visible = true };
        Panel accountCard, printerCard;
        TableLayoutPanel content;
        Label statusBadge, sectionTitle, sectionHint, printerCount;
        Image brandImage;
        Icon brandIcon;
        readonly Color ink = Color.FromArgb(31, 43, 62), muted = Color.FromArgb(118, 131, 151), blue = Color.FromArgb(43, 103, 225);
        List<Printer> printers = new List<Printer>();
        bool authenticated;
        CancellationTokenSource cancellation;
        bool closing;
        internal MainForm() {
            // Renderer.Cleanup runs before any job can render. The server box shows a default
            // address only when no server has been saved.
            state = Storage.Load(); Renderer.Cleanup(); Text = "百川云打印"; server.Text = String.IsNullOrWhiteSpace(state.Server) ? "https://wms.example/" : state.Server; user.Text = state.User;
            BuildInterface(RawPrinter.UsbQueues());
            login.Click += async delegate { await Login(); }; start.Click += async delegate { await StartWorker(); };
            // Cancelling only signals the worker. The job in progress still runs to its report
            // before the loop stops.
            stop.Click += delegate { if (cancellation != null) cancellation.Cancel(); Log("停止请求已收到；当前任务完成回报后停止。"); };
            logout.Click += async delegate { await Logout(); };
            SetSession(false);
            // Checked is set before the handler is attached, so loading it does not write the
            // registry. An existing entry is then rewritten so it points at the current executable
            // path.
            autorun.Checked = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "Bft56PrintAgent", null) != null; autorun.CheckedChanged += delegate { SetAutorun(); }; if (autorun.Checked) SetAutorun();
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("显示", null, delegate { Show(); WindowState = FormWindowState.Normal; });
            // Quitting is refused while a cancellation source exists, that is while the worker is
            // running.
            tray.ContextMenuStrip.Items.Add("退出", null, delegate { if (cancellation != null) { Log("请先停止接单，再退出。"); Show(); return; } closing = true; Close(); });
            // The window close button only hides to the tray. A real close happens only after the
            // tray quit item sets the closing flag, or when Windows ends the session.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!closing && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; Hide(); } else tray.Dispose(); };
            Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };
            Log("就绪。关闭窗口将最小化托盘；提交仅代表 Windows 队列接收，不代表已出纸。");
            Shown += async delegate { await AutoStart(); };
        }
        void SetAutorun() {
            try { using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                // The executable path is quoted so paths containing spaces still launch. The
                // --autostart switch marks a logon start.
                if (autorun.Checked) key.SetValue("Bft56PrintAgent", "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --autostart");
                else key.DeleteValue("Bft56PrintAgent", false);
            } } catch { Log("无法更新开机启动设置。"); }
        }
        /// <summary>
        /// The whole log is cleared once it passes 30000 characters, instead of trimming the oldest
        /// lines.
        /// </summary>
        void Log(string message) { if (log.TextLength > 30000) log.Clear(); log.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine); }
        /// <summary>
        /// Replaces the printer list and the grid rows from a login-style response. The response
        /// must contain a printers key, otherwise this throws.
        /// </summary>
        void SetPrinters(Dictionary<string, object> response) {
            object raw;
            if (!response.TryGetValue("printers", out raw)) throw new InvalidOperationException("缺少打印机配置。");
            // The serialize and deserialize round trip turns the loosely typed JSON value into
            // Printer objects.
            printers = Storage.Json.Deserialize<List<Printer>>(Storage.Json.Serialize(raw));
            grid.Rows.Clear();
            printerCount.Text = "打印机映射  ·  " + printers.Count + " 台";
            var queues = (DataGridViewComboBoxColumn)grid.Columns["queue"];
            foreach (var p in printers) {
                string queue;
                state.Mapping.TryGetValue(p.id.ToString(), out queue);
                // A saved queue is shown only if it is still one of the combo items. A combo cell
                // would reject any other value, so unplugged or renamed queues show as unmapped.
                grid.Rows.Add(p.id, p.name + " (" + p.width_mm + "×" + p.height_mm + "mm)", queues.Items.Contains(queue ?? String.Empty) ? queue ?? String.Empty : String.Empty);
            }
        }
        void SetSession(bool signedIn) {
            authenticated = signedIn;
            loginFields.Visible = !signedIn;
            sectionTitle.Text = signedIn ? "工位：" + state.User : "登录工位";
            sectionHint.Text = signedIn ? "核对下方打印机映射，点击开始接单以处理仓库任务。" : "使用后台分配的工位账号，连接当前电脑的打印服务。";
            // Absolute row heights set after construction are not auto-scaled, so they are scaled
            // by hand. For example, at 144 DPI the 180 becomes 270.
            content.RowStyles[0].Height = (signedIn ? 180 : 352) * CurrentAutoScaleDimensions.Width / 96f;
            content.RowStyles[1].Height = signedIn ? 250 * CurrentAutoScaleDimensions.Width / 96f : 0;
            printerCard.Visible = signedIn;
            login.Visible = !signedIn;
            logout.Visible = stop.Visible = start.Visible = autorun.Visible = grid.Visible = signedIn;
            start.Enabled = signedIn;
            // Enter submits the login only while signed out.
            AcceptButton = signedIn ? null : login;
            UpdateStatus(cancellation != null);
            Text = signedIn ? "百川云打印 · " + state.User : "百川云打印 · 请登录";
        }
        /// <summary>
        /// Execute passes the same receipt object at every stage, so it is queued once and each
        /// save carries its newest status. History is keyed by job id plus server and stamped in
        /// UTC round-trip format. Every call saves the whole state.
        /// </summary>
        void Persist(Receipt receipt) {
            if (!state.Pending.Contains(receipt)) state.Pending.Add(receipt);
            var history = state.History.FirstOrDefault(r => r.id == receipt.id && r.server == receipt.server);
            if (history == null) { history = new Audit { id = receipt.id, server = receipt.server, station = receipt.station }; state.History.Add(history); }
            history.status = receipt.status; history.updated_at = DateTime.UtcNow.ToString("o"); Storage.Save(state);
        }
        Label Caption(string text, float size, bool bold) {
            return new SmoothLabel { Text = text, AutoSize = true, ForeColor = ink, UseCompatibleTextRendering = true, Font = new System.Drawing.Font(DesktopDrawing.FontName, size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular), Margin = new Padding(0) };
        }
        /// <summary>
        /// Every button passed here must be an ActionButton, or the cast throws.
        /// </summary>
        void StyleButton(Button button, bool primary) {
            button.AutoSize = false; button.Size = new Size(124, 42); button.Margin = new Padding(0, 0, 10, 0);
            ((ActionButton)button).Primary = primary;
            button.Font = new System.Drawing.Font(DesktopDrawing.FontName, 10.5f); button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1; button.FlatAppearance.BorderColor = Color.FromArgb(214, 222, 234);
            button.BackColor = primary ? blue : Color.White; button.ForeColor = primary ? Color.White : ink;
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(33, 85, 197) : Color.FromArgb(240, 245, 253);
            button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(26, 69, 165) : Color.FromArgb(226, 235, 249);
            button.Cursor = Cursors.Hand; button.UseVisualStyleBackColor = false;
        }
        Panel Card(int padding) {
            return new SurfaceCard { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(padding), Margin = new Padding(0, 0, 0, 14) };
        }
        Control LoginField(string title, TextBox box, int tabIndex) {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, TabIndex = tabIndex };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var caption = Caption(title, 10, false);
            caption.ForeColor = Color.FromArgb(79, 96, 120);
            panel.Controls.Add(caption, 0, 0);
            // Each box is first in its own nested container. The order between fields comes from
            // the tabIndex given to the field panel.
            box.Font = new System.Drawing.Font(DesktopDrawing.FontName, 11); box.ForeColor = ink; box.BorderStyle = BorderStyle.None; box.AccessibleName = title; box.TabIndex = 0;
            var input = new InputSurface(box) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), TabIndex = 0 };
            panel.Controls.Add(input, 0, 1);
            return panel;
        }
        void BuildInterface(string[] queues) {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = new System.Drawing.Font(DesktopDrawing.FontName, 10.5f);
            ForeColor = ink; BackColor = Color.FromArgb(245, 247, 250); ClientSize = new Size(980, 760); MinimumSize = new Size(860, 740); StartPosition = FormStartPosition.CenterScreen;
            // Both resource names must match embedded resources. A missing one throws here and the
            // form is not built.
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Cyvarix.PrintAgent.Icon"))
            using (var icon = new Icon(stream, 48, 48)) brandIcon = (Icon)icon.Clone();
            Icon = brandIcon; tray.Icon = brandIcon;
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Cyvarix.PrintAgent.Brand"))
            using (var source = Image.FromStream(stream)) brandImage = new Bitmap(source);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty };
            header.Controls.Add(new PictureBox { Image = brandImage, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(28, 28), Size = new Size(48, 48) });
            var brand = Caption("百川云打印", 20, true); brand.AutoSize = false; brand.SetBounds(92, 16, 320, 48); header.Controls.Add(brand);
            var subtitle = Caption("仓库打印工作台", 10, false); subtitle.AutoSize = false; subtitle.ForeColor = muted; subtitle.SetBounds(94, 66, 300, 26); header.Controls.Add(subtitle);
            statusBadge = new StatusLabel { Text = "●  等待登录", Font = new System.Drawing.Font(DesktopDrawing.FontName, 10), Size = new Size(164, 36), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(243, 246, 251), ForeColor = muted, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // The badge is placed by hand, 28 px from the right and 34 px from the top, scaled by
            // DPI.
            header.Controls.Add(statusBadge); header.SizeChanged += delegate { statusBadge.Location = new Point(header.ClientSize.Width - statusBadge.Width - (int)(28 * CurrentAutoScaleDimensions.Width / 96f), (int)(34 * CurrentAutoScaleDimensions.Width / 96f)); };
            header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(231, 236, 243) });
            root.Controls.Add(header, 0, 0);

            content = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 22, 24, 0), ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 352)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            accountCard = Card(24);
            var accountContent = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
            accountContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            accountContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            accountContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            accountContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            accountContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            sectionTitle = Caption("登录工位", 14, true); sectionHint = Caption("使用工位账号登录，连接本机打印服务", 10, false); sectionHint.ForeColor = muted;
            accountContent.Controls.Add(sectionTitle, 0, 0); accountContent.Controls.Add(sectionHint, 0, 1);
            loginFields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new Padding(0, 4, 0, 12) };
            loginFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); loginFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24)); loginFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            loginFields.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); loginFields.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            var serverField = LoginField("服务器地址", server, 0); loginFields.Controls.Add(serverField, 0, 0); loginFields.SetColumnSpan(serverField, 3);
            loginFields.Controls.Add(LoginField("工位账号", user, 1), 0, 1); loginFields.Controls.Add(LoginField("登录密码", password, 2), 2, 1);
            accountContent.Controls.Add(loginFields, 0, 2);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            login.Text = "登录工位"; start.Text = "开始接单"; stop.Text = "停止接单"; StyleButton(login, true); StyleButton(start, true); StyleButton(stop, false); StyleButton(logout, false);
            actions.Controls.AddRange(new Control[] { login, start, stop, logout });
            accountContent.Controls.Add(actions, 0, 3);
            accountCard.Controls.Add(accountContent); content.Controls.Add(accountCard, 0, 0);

            printerCard = Card(24);
            var printerContent = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
            printerContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            printerContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            printerContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            printerContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            printerContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            printerCount = Caption("打印机映射", 13, false);
            printerContent.Controls.Add(printerCount, 0, 0);
            var printerHint = Caption("将服务器打印机对应到本机 USB 队列，请核对纸张尺寸与工位。", 10, false);
            printerHint.ForeColor = muted; printerContent.Controls.Add(printerHint, 0, 1);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "id", HeaderText = "ID", ReadOnly = true, FillWeight = 16, MinimumWidth = 55 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "服务器打印机 / 纸张", ReadOnly = true, FillWeight = 100, MinimumWidth = 210 });
            // The empty first item stands for an unmapped printer.
            var queue = new DataGridViewComboBoxColumn { Name = "queue", HeaderText = "本机 USB 打印队列", FillWeight = 105, MinimumWidth = 210, FlatStyle = FlatStyle.Flat }; queue.Items.Add(String.Empty); foreach (var name in queues) queue.Items.Add(name); grid.Columns.Add(queue);
            grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; grid.GridColor = Color.FromArgb(234, 239, 246);
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252), ForeColor = muted, Font = new System.Drawing.Font(DesktopDrawing.FontName, 10), Padding = new Padding(10, 0, 0, 0), SelectionBackColor = Color.FromArgb(247, 249, 252) };
            grid.DefaultCellStyle = new DataGridViewCellStyle { ForeColor = ink, BackColor = Color.White, SelectionBackColor = Color.FromArgb(241, 246, 255), SelectionForeColor = ink, Padding = new Padding(10, 0, 0, 0) };
            // Mono leaves an unset cell font null instead of taking the grid's, which the painting below reads.
            grid.DefaultCellStyle.Font = Font;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 254);
            grid.ColumnHeadersHeight = 40; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.RowTemplate.Height = 44; grid.AllowUserToResizeRows = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            grid.Margin = Padding.Empty;
            // Paints every cell part except the content, then draws the text itself. Row header
            // cells, with a column index below 0, keep default painting.
            grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) {
                if (e.ColumnIndex < 0) return;
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);
                var bounds = e.CellBounds;
                var scale = e.Graphics.DpiX / 96f;
                // Combo cells in data rows keep 38 px free on the right for the chevron, other
                // cells 22 px, both scaled by DPI.
                var textBounds = new RectangleF(bounds.X + 12 * scale, bounds.Y + (bounds.Height - e.CellStyle.Font.GetHeight(e.Graphics)) / 2 - scale, bounds.Width - ((e.ColumnIndex == 2 && e.RowIndex >= 0) ? 38 : 22) * scale, bounds.Height);
                DesktopDrawing.Text(e.Graphics, Convert.ToString(e.FormattedValue), e.CellStyle.Font, e.CellStyle.ForeColor, textBounds, false);
                if (e.ColumnIndex == 2 && e.RowIndex >= 0) {
                    // The chevron is centred 18 px from the right edge and is 8 by 4 px at 96 DPI.
                    var x = bounds.Right - 18 * scale; var y = bounds.Y + bounds.Height / 2F;
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var pen = new Pen(muted, 1.5F * scale)) e.Graphics.DrawLines(pen, new[] { new PointF(x - 4 * scale, y - 2 * scale), new PointF(x, y + 2 * scale), new PointF(x + 4 * scale, y - 2 * scale) });
                }
                e.Handled = true;
            };
            printerContent.Controls.Add(grid, 0, 2);
            autorun.Margin = new Padding(0, 12, 0, 0); autorun.ForeColor = muted; printerContent.Controls.Add(autorun, 0, 3);
            printerCard.Controls.Add(printerContent); content.Controls.Add(printerCard, 0, 1);
            var logCard = Card(24); logCard.Margin = Padding.Empty;
            var logContent = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            logContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            logContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            logContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            logContent.Controls.Add(Caption("运行日志", 13, false), 0, 0);
            log.BorderStyle = BorderStyle.None; log.BackColor = Color.White; log.ForeColor = Color.FromArgb(87, 105, 130); log.Font = new System.Drawing.Font(DesktopDrawing.FontName, 10.5f); log.Margin = Padding.Empty;
            logContent.Controls.Add(log, 0, 1);
            logCard.Controls.Add(logContent); content.Controls.Add(logCard, 0, 2);
            root.Controls.Add(content, 0, 1);
            var footer = Caption("百川云打印  ·  USB 打印服务     /     关闭窗口后仍在托盘运行", 9, false);
            footer.ForeColor = muted; footer.Dock = DockStyle.Fill; footer.TextAlign = ContentAlignment.MiddleLeft; footer.Padding = new Padding(26, 0, 0, 0);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            ResumeLayout(true);
        }
        void UpdateStatus(bool running) {
            // Callers pass cancellation != null as the running flag.
            statusBadge.Text = running ? "●  接单中" : (authenticated ? "●  已登录 · 待启动" : "●  等待登录");
            statusBadge.ForeColor = running ? Color.FromArgb(25, 133, 104) : muted;
            statusBadge.BackColor = running ? Color.FromArgb(233, 247, 240) : Color.FromArgb(243, 246, 251);
            start.Text = running ? "正在接单" : "开始接单";
        }
        protected override void Dispose(bool disposing) {
            if (disposing) {
                tray.Dispose();
                if (brandImage != null) brandImage.Dispose();
                if (brandIcon != null) brandIcon.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Processes one claimed job. The receipt starts as failed and is saved at every stage, so
        /// a local record exists whatever happens.
        /// </summary>
        async Task Execute(Api api, Job job) {
            var receipt = new Receipt { id = job.id, claim_token = job.claim_token, status = "failed", server = state.Server, token = state.Token, device = state.Device, station = state.Station };
            byte[] bytes = null; string queue = null;
            try {
                // The Sent key is server plus job id. Once recorded, the same job is never
                // rendered or sent again from this machine.
                if (state.Sent.Contains(state.Server + "/" + job.id)) throw new InvalidOperationException("本地已有发送记录。");
                // The mapped queue must still be among the currently attached USB queues. These
                // are listed again for each job, so a printer removed since login fails here.
                if (job.printer == null || !state.Mapping.TryGetValue(job.printer.id.ToString(), out queue) || !RawPrinter.UsbQueues().Contains(queue)) throw new InvalidOperationException("队列映射无效。");
                // Rendering runs off the UI thread.
                bytes = await Task.Run(() => Renderer.Render(job));
            } catch (Exception ex) { receipt.error = "未发送 USB：" + (ex is InvalidOperationException ? ex.Message : "本地渲染或队列校验失败（" + ex.GetType().Name + "）。"); Persist(receipt); Log("任务 " + job.id + "：" + receipt.error); }
            // Without rendered bytes nothing was sent. Only the failed receipt is reported.
            if (bytes == null) { await FlushReports(); return; }
            // The record is set to uncertain and saved before anything leaves the machine. A crash
            // during sending then leaves a record that needs manual checking instead of one that
            // looks clean.
            receipt.status = "uncertain"; receipt.error = "发送阶段中断，需要人工检查出纸与队列。"; Persist(receipt);
            // The Sent marker is saved before the start call and the queue write, so a restart
            // cannot send the job again.
            state.Sent.Add(state.Server + "/" + job.id); Storage.Save(state);
            // The server is told the job started before the bytes go to the Windows queue. Any
            // failure in either step leaves the job uncertain with its Sent marker in place, so it
            // is not reprinted automatically.
            try { await api.Post("jobs/" + job.id + "/start", new { claim_token = job.claim_token }); await Task.Run(() => RawPrinter.Send(queue, bytes));
                // Submitted means only that the Windows queue accepted the bytes.
                receipt.status = "submitted"; receipt.error = null; Persist(receipt); Log("任务 " + job.id + " 已提交 Windows 队列。"); }
            catch { receipt.status = "uncertain"; receipt.error = "发送确认中断，需要人工核对，禁止自动重打。"; Persist(receipt); Log("任务 " + job.id + " 结果不确定，需人工核对。"); }
            await FlushReports();
        }
        /// <summary>
        /// Mapping keys are printer ids as strings.
        /// </summary>
        bool IsMapped(Printer p) { return state.Mapping.ContainsKey(p.id.ToString()); }
        async Task Login() {
            if (String.IsNullOrWhiteSpace(user.Text) || String.IsNullOrEmpty(password.Text)) { Log("请输入工位账号和登录密码。"); return; }
            login.Enabled = false;
            try {
                Dictionary<string, object> response;
                using (var api = new Api(server.Text.Trim(), null, state.Device)) response = await api.Post("auth/login", new { username = user.Text.Trim(), password = password.Text });
                state.Server = server.Text.Trim(); state.User = user.Text.Trim(); state.Token = Convert.ToString(response["token"]); state.Station = Convert.ToInt64(response["station"]); Storage.Save(state);
                SetPrinters(response); password.Clear(); SetSession(true); Log("登录成功：" + state.User + "。");
            } catch (Exception ex) { Log("登录失败：" + Reason(ex)); }
            finally { login.Enabled = true; }
        }
        Task Logout() {
            if (cancellation != null) { Log("请先停止接单，再退出登录。"); return Task.CompletedTask; }
            state.Token = String.Empty; Storage.Save(state); SetSession(false); Log("已退出登录。");
            return Task.CompletedTask;
        }
        /// <summary>
        /// Without --autostart or a saved token only pending receipts are delivered.
        /// </summary>
        async Task AutoStart() {
            await FlushReports();
            if (!Environment.GetCommandLineArgs().Contains("--autostart") || String.IsNullOrEmpty(state.Token)) return;
            try {
                Dictionary<string, object> response;
                using (var api = new Api(state.Server, state.Token, state.Device)) response = await api.Post("auth/session", new { });
                SetPrinters(response); SetSession(true); Log("已自动登录：" + state.User + "。");
            } catch (Exception ex) { Log("自动登录失败：" + Reason(ex)); return; }
            await StartWorker();
        }
        /// <summary>
        /// Saves the grid's queue choices under the printer ids; an empty choice removes the entry.
        /// </summary>
        void SaveMapping() {
            grid.EndEdit();
            foreach (DataGridViewRow row in grid.Rows) { var id = Convert.ToString(row.Cells["id"].Value); var queue = Convert.ToString(row.Cells["queue"].Value); if (String.IsNullOrEmpty(queue)) state.Mapping.Remove(id); else state.Mapping[id] = queue; }
            Storage.Save(state);
        }
        /// <summary>
        /// Claims and executes jobs until stopped. A 401 ends the loop; any other error is logged
        /// and the claim retried after a pause.
        /// </summary>
        async Task StartWorker() {
            if (cancellation != null) return;
            SaveMapping();
            if (!printers.Any(IsMapped)) { Log("请先为至少一台打印机选择本机 USB 打印队列。"); return; }
            cancellation = new CancellationTokenSource(); var token = cancellation.Token;
            UpdateStatus(true); start.Enabled = false; stop.Enabled = true; Log("开始接单。");
            try {
                using (var api = new Api(state.Server, state.Token, state.Device)) while (!token.IsCancellationRequested) {
                    try {
                        object job; (await api.Post("jobs/claim", new { station = state.Station })).TryGetValue("job", out job);
                        if (job == null) await Task.WhenAny(Task.Delay(3000, token));
                        else await Execute(api, Storage.Json.Deserialize<Job>(Storage.Json.Serialize(job)));
                    } catch (ApiException ex) when (ex.Status == 401) { Log("接单已中止：" + Reason(ex)); break; }
                    catch (Exception ex) { Log("接单失败，稍后重试：" + Reason(ex)); await Task.WhenAny(Task.Delay(10000, token)); }
                }
            } catch (Exception ex) { Log("接单已中止：" + Reason(ex)); }
            finally { cancellation.Dispose(); cancellation = null; stop.Enabled = false; start.Enabled = authenticated; UpdateStatus(false); Log("已停止接单。"); }
        }
        /// <summary>
        /// Each receipt goes to the server, token and device it was made for. One that cannot be
        /// delivered stays pending for the next flush.
        /// </summary>
        async Task FlushReports() {
            foreach (var receipt in state.Pending.ToList()) {
                try {
                    using (var api = new Api(receipt.server, receipt.token, receipt.device)) await api.Post("jobs/" + receipt.id + "/report", new { claim_token = receipt.claim_token, status = receipt.status, error = receipt.error, station = receipt.station });
                    state.Pending.Remove(receipt); Storage.Save(state);
                } catch (Exception ex) { Log("任务 " + receipt.id + " 回报未送达，稍后重试：" + Reason(ex)); }
            }
        }
        static string Reason(Exception ex) {
            var api = ex as ApiException;
            if (api != null) return "服务器返回 " + api.Status + "：" + api.Message + "。";
            if (ex is HttpRequestException || ex is TaskCanceledException) return "无法连接服务器（" + (ex.InnerException ?? ex).Message + "）。";
            return ex.Message;
        }
    }
}
