using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Nền chung của các cửa sổ nhỏ: không viền hệ thống, nền tối, viền 1px tự vẽ.
class DarkForm : Form
{
    protected DarkForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.F(400, 14);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var pen = new Pen(Theme.FieldLine)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
}

// Khung chung cho các hộp thoại nhỏ (tài khoản, đổi mật khẩu, đăng ký, xác thực email):
// không viền hệ thống, tiêu đề tự vẽ, kéo bằng dải trên cùng, Esc để đóng.
class SmallForm : DarkForm
{
    const int W = 352, HeadH = 58;
    protected readonly MainForm main;
    protected int y = 84;
    protected Label msg;
    readonly string title;
    PillButton done;
    TextBox lastBox;

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

    public SmallForm(MainForm m, string title)
    {
        main = m;
        this.title = title;
        Text = title;
        ClientSize = new Size(W, 200);

        var close = new IconButton(Glyph.Close, Theme.Bg) { Location = new Point(W - 48, 12), Size = new Size(36, 36) };
        close.Click += (s, e) => Close();
        Controls.Add(close);
        msg = new Label { ForeColor = Theme.Red, Font = Theme.F(400, 12), Size = new Size(284, 20), Location = new Point(36, y) };
        Controls.Add(msg);

        // kéo cửa sổ bằng dải tiêu đề
        MouseDown += (s, e) => {
            if (e.Button == MouseButtons.Left && e.Y < HeadH) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        };
    }

    protected TextBox AddField(string label, bool password)
    {
        var f = new Field(label, password) { Location = new Point(36, y) };
        Controls.Add(f);
        y += 60;
        lastBox = f.Box;
        return f.Box;
    }

    protected PillButton Finish(string text)
    {
        msg.Location = new Point(36, y);
        done = new PillButton(text) { Location = new Point(36, y + 24), Size = new Size(284, 46),
            Font = Theme.F(700, 16), BackColor = Theme.Bg };
        Controls.Add(done);
        ClientSize = new Size(W, y + 84);
        return done;
    }

    protected override bool ProcessCmdKey(ref Message m, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        // Enter ở ô nhập cuối = bấm nút chính
        if (keyData == Keys.Return && done != null && done.Enabled && lastBox != null && lastBox.Focused)
        {
            InvokeOnClick(done, EventArgs.Empty);
            return true;
        }
        return base.ProcessCmdKey(ref m, keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var f = Theme.F(700, 20))
            TextRenderer.DrawText(g, title, f, new Point(36, 30), Theme.Fg, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}

// Hộp hỏi/xác nhận: biểu tượng tròn, tiêu đề, nội dung, nút chính + nút "Đóng".
class UpdateDialog : DarkForm
{
    const int W = 400, Pad = 32;
    readonly Glyph glyph;

    public static bool Ask(IWin32Window owner, string title, string text, string okText, Glyph glyph)
    {
        using (var d = new UpdateDialog(title, text, okText, glyph)) return d.ShowDialog(owner) == DialogResult.OK;
    }

    UpdateDialog(string title, string text, string okText, Glyph glyph)
    {
        this.glyph = glyph;
        Text = title;

        int w = W - 2 * Pad, top = glyph == Glyph.None ? Pad : Pad + 60;
        var tf = Theme.F(700, 18);
        var t = new Label { Text = title, Font = tf, ForeColor = Theme.Fg, UseMnemonic = false,
            Location = new Point(Pad, top), Size = new Size(w, NoticePanel.Measure(title, tf, w)) };
        top = t.Bottom + 10;
        var bf = Theme.F(400, 14);
        var b = new Label { Text = text, Font = bf, ForeColor = Theme.Muted, UseMnemonic = false,
            Location = new Point(Pad, top), Size = new Size(w, NoticePanel.Measure(text, bf, w)) };
        top = b.Bottom + 24;

        int bw = (w - 10) / 2;
        var ok = new PillButton(okText) { Style = BtnStyle.Main, Location = new Point(Pad, top), Size = new Size(bw, 46),
            Font = Theme.F(700, 15), BackColor = Theme.Bg };
        var no = new PillButton("Đóng") { Style = BtnStyle.Ghost, Location = new Point(W - Pad - bw, top), Size = new Size(bw, 46),
            Font = Theme.F(600, 15), BackColor = Theme.Bg };
        ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        no.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(t); Controls.Add(b); Controls.Add(ok); Controls.Add(no);
        ClientSize = new Size(W, top + 46 + 28);
    }

    protected override bool ProcessCmdKey(ref Message m, Keys keyData)
    {
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        return base.ProcessCmdKey(ref m, keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (glyph != Glyph.None)
        {
            Color c = glyph == Glyph.Close ? Theme.Red : glyph == Glyph.Warn ? Theme.Warn : Theme.Accent;
            using (var br = new SolidBrush(Color.FromArgb(36, c))) g.FillEllipse(br, Pad, Pad, 44, 44);
            Theme.DrawGlyph(g, glyph, new RectangleF(Pad + 12, Pad + 12, 20, 20), c, 2f);
        }
    }
}

// Ô thông báo bật ra dưới chuông: mỗi dòng { id, date, tag, title, body, url }, mới nhất trước.
class NoticePanel : DarkForm
{
    const int W = 360, MaxH = 440, Pad = 18;

    public NoticePanel(List<string[]> notices, Action<string> open)
    {
        StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Card;

        var box = new Panel { AutoScroll = true, Location = new Point(1, 1), BackColor = Theme.Card };
        Controls.Add(box);
        int h = 0;
        if (notices.Count == 0)
        {
            box.Controls.Add(new Label { Text = "Chưa có thông báo nào.", ForeColor = Theme.Muted,
                Location = new Point(0, 0), Size = new Size(W - 2, 80), TextAlign = ContentAlignment.MiddleCenter });
            h = 80;
        }
        else
        {
            var hf = Theme.F(600, 11); var tf = Theme.F(700, 14); var bf = Theme.F(400, 13);
            int tw = W - 2 - 2 * Pad;
            // quá cao thì chừa chỗ cho thanh cuộn
            int total = 0;
            foreach (var n in notices) total += RowH(n, tw, tf, bf) + 1;
            if (total > MaxH) tw -= SystemInformation.VerticalScrollBarWidth;
            foreach (var n in notices)
            {
                if (h > 0) { box.Controls.Add(new Panel { BackColor = Theme.Line, Location = new Point(0, h), Size = new Size(tw + 2 * Pad, 1) }); h++; }
                int th = Measure(n[3], tf, tw), bh = Measure(n[4], bf, tw);
                var row = new Panel { Location = new Point(0, h), Size = new Size(tw + 2 * Pad, RowH(n, tw, tf, bf)), BackColor = Theme.Card };
                string head = n[1] + (n[1] != "" && n[2] != "" ? " · " : "") + n[2];
                row.Controls.Add(new Label { Text = head, Font = hf, ForeColor = Theme.Dim, UseMnemonic = false,
                    Location = new Point(Pad, 14), Size = new Size(tw, 18) });
                row.Controls.Add(new Label { Text = n[3], Font = tf, ForeColor = Theme.Fg, UseMnemonic = false,
                    Location = new Point(Pad, 36), Size = new Size(tw, th) });
                row.Controls.Add(new Label { Text = n[4], Font = bf, ForeColor = Theme.Muted, UseMnemonic = false,
                    Location = new Point(Pad, 36 + th + 4), Size = new Size(tw, bh) });
                string url = n[5];
                if (url != "")
                {
                    row.Cursor = Cursors.Hand;
                    EventHandler go = (s, e) => { open(url); Close(); };
                    row.Click += go;
                    foreach (Control c in row.Controls) { c.Cursor = Cursors.Hand; c.Click += go; }
                }
                box.Controls.Add(row);
                h += row.Height;
            }
        }
        ClientSize = new Size(W, Math.Min(h, MaxH) + 2);
        box.Size = new Size(W - 2, ClientSize.Height - 2);
        Shown += (s, e) => Activate();
        Deactivate += (s, e) => Close();
    }

    static int RowH(string[] n, int w, Font tf, Font bf)
    {
        return 36 + Measure(n[3], tf, w) + 4 + Measure(n[4], bf, w) + 14;
    }

    // chiều cao chữ xuống dòng trong bề rộng w; chuỗi rỗng không chiếm chỗ
    internal static int Measure(string s, Font f, int w)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        return TextRenderer.MeasureText(s, f, new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 2;
    }
}

// Xác thực email của tài khoản đang đăng nhập: gửi mã 6 số rồi nhập mã.
class EmailForm : SmallForm
{
    const string EmailRe = @"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$";
    public static string LastEmail;
    public static string TestEmail { get { return Environment.GetEnvironmentVariable("O3_TEST_EMAIL"); } }
    int wait;

    public static bool Ask(MainForm owner, string name, string pw, string addr)
    {
        using (var f = new EmailForm(owner, name, pw, addr)) return f.ShowDialog(owner) == DialogResult.OK;
    }

    EmailForm(MainForm m, string name, string pw, string addr) : base(m, "Xác thực email")
    {
        var email = AddField("Email", false);
        email.Text = Program.TestMode && TestEmail != null ? TestEmail : addr ?? "";
        var send = new PillButton("Gửi mã") {
            Style = BtnStyle.Ghost,
            Location = new Point(36, y - 4), Size = new Size(124, 40),
            BackColor = Theme.Bg, Font = Theme.F(600, 14), Radius = 10
        };
        var sent = new Label {
            Location = new Point(168, y - 4), Size = new Size(150, 40),
            ForeColor = Theme.Muted, Font = Theme.F(400, 12),
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Mã xác thực gửi về email"
        };
        Controls.Add(send);
        Controls.Add(sent);
        y += 46;
        var code = AddField("Mã 6 số trong thư", false);
        code.MaxLength = 6;

        var timer = new Timer { Interval = 1000 };
        timer.Tick += (s, e) => {
            if (--wait > 0) { send.Text = "Gửi lại (" + wait + "s)"; return; }
            timer.Stop();
            send.Text = "Gửi lại mã";
            send.Enabled = true;
        };

        send.Click += (s, e) => {
            if (!send.Enabled) return;
            var em = email.Text.Trim();
            if (!Regex.IsMatch(em, EmailRe)) { msg.Text = "Email không hợp lệ."; return; }
            msg.Text = "";
            send.Enabled = false;
            send.Refresh();
            try
            {
                var r = Api.Call("/launcher/email/code", new Dictionary<string, object> {
                    { "username", name }, { "password", pw }, { "email", em } }, null);
                if (!Api.Ok(r)) { msg.Text = Api.Str(r, "reason"); send.Enabled = true; return; }
                sent.ForeColor = Theme.Accent;
                sent.Text = "Đã gửi mã tới " + Api.Str(r, "sent_to");
                wait = 60;
                send.Text = "Gửi lại (60s)";
                timer.Start();
                code.Focus();
            }
            catch (Exception)
            {
                msg.Text = "Không kết nối được máy chủ.";
                send.Enabled = true;
            }
        };

        Finish("Xác thực email").Click += (s, e) => {
            var em = email.Text.Trim();
            if (!Regex.IsMatch(em, EmailRe)) { msg.Text = "Email không hợp lệ."; return; }
            if (code.Text.Trim().Length != 6) { msg.Text = "Bấm Gửi mã rồi nhập đủ 6 số trong thư."; return; }
            try
            {
                var r = Api.Call("/launcher/email/verify", new Dictionary<string, object> {
                    { "username", name }, { "password", pw }, { "email", em }, { "code", code.Text.Trim() } }, null);
                if (!Api.Ok(r)) { msg.Text = Api.Str(r, "reason"); return; }
                timer.Stop();
                LastEmail = em;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception) { msg.Text = "Không kết nối được máy chủ."; }
        };

        FormClosed += (s, e) => timer.Dispose();
    }
}
