/*
 * Collects a username, email, emailed code and a repeated password, then creates the account
 * through two calls to the server. "Send code" requests a six-digit code for the username and
 * email and starts a 60-second countdown before it can be resent. "Create account" checks the
 * fields locally, submits everything, reports success through the main form and closes. Both calls
 * run inside the click handlers and show the server's reason text on refusal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

class RegisterForm : SmallForm
{
    const string EmailRe = @"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$";
    /// <summary>
    /// Seconds left before the code may be requested again; it is counted down by the timer.
    /// </summary>
    int wait;

    // Render the form at exactly its real size (called from MainForm.Snap).
    public static void Snapshot(string png)
    {
        using (var hidden = new MainForm(true) {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000),
            ShowInTaskbar = false })
        using (var f = new RegisterForm(hidden) {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000),
            ShowInTaskbar = false })
        {
            f.Show();
            Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                MainForm.Render(f, bmp);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    public RegisterForm(MainForm m) : base(m, "Đăng ký tài khoản")
    {
        var name = AddField("Tên đăng nhập (a-z, 0-9, _ . -)", false);
        var email = AddField("Email", false);
        var send = new PillButton("Gửi mã") {
            Style = BtnStyle.Ghost,
            Location = new Point(36, y - 4), Size = new Size(124, 40),
            BackColor = Theme.Bg, Font = Theme.F(600, 14), Radius = 10
        };
        var sent = new Label {
            Location = new Point(168, y - 4), Size = new Size(150, 40),
            ForeColor = Theme.Muted, Font = Theme.F(400, 12),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Text = "Mã xác thực gửi về email"
        };
        Controls.Add(send);
        Controls.Add(sent);
        y += 46;
        var code = AddField("Mã 6 số trong thư", false);
        code.MaxLength = 6;
        var p1 = AddField("Mật khẩu (ít nhất 6 ký tự)", true);
        var p2 = AddField("Nhập lại mật khẩu", true);

        var timer = new Timer { Interval = 1000 };
        timer.Tick += (s, e) => {
            // Starting from 60, the first tick shows 59 s. After 60 ticks wait reaches 0, the
            // timer stops and the button becomes clickable again.
            if (--wait > 0) { send.Text = "Gửi lại (" + wait + "s)"; return; }
            timer.Stop();
            send.Text = "Gửi lại mã";
            send.Enabled = true;
        };

        send.Click += (s, e) => {
            // Blocks repeat requests while a request is pending or the countdown is running.
            if (!send.Enabled) return;
            var em = email.Text.Trim();
            if (name.Text.Trim() == "")
            {
                msg.Text = "Nhập tên đăng nhập trước.";
                return;
            }
            if (!Regex.IsMatch(em, EmailRe))
            {
                msg.Text = "Email không hợp lệ.";
                return;
            }
            msg.Text = "";
            send.Enabled = false;
            // Api.Call returns its result directly inside this handler, so the disabled look is
            // painted now, before the call.
            send.Refresh();
            try
            {
                var r = Api.Call("/launcher/register/code", new Dictionary<string, object> {
                { "username", name.Text.Trim() }, { "email", em } }, null);
                if (!Api.Ok(r))
                {
                    msg.Text = Api.Str(r, "reason");
                    send.Enabled = true;
                    return;
                }
                sent.ForeColor = Theme.Accent;
                sent.Text = "Đã gửi mã tới " + Api.Str(r, "sent_to");
                // The label set here should match the wait value so the first tick continues from
                // it.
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

        // The checks run in order (email, code length, matching passwords) and the first failure
        // stops the submit. The username and password rules are left to the server's reason text.
        Finish("Tạo tài khoản").Click += (s, e) => {
            if (!Regex.IsMatch(email.Text.Trim(), EmailRe))
            {
                msg.Text = "Nhập email (dùng để lấy lại mật khẩu khi quên).";
                return;
            }
            if (code.Text.Trim().Length != 6)
            {
                msg.Text = "Bấm Gửi mã rồi nhập đủ 6 số trong thư.";
                return;
            }
            if (p1.Text != p2.Text)
            {
                msg.Text = "Hai mật khẩu không khớp.";
                return;
            }
            try
            {
                var r = Api.Call("/launcher/register", new Dictionary<string, object> {
                    { "username", name.Text.Trim() },
                    { "password", p1.Text },
                    { "email", email.Text.Trim() },
                    { "code", code.Text.Trim() } }, null);
                if (!Api.Ok(r))
                {
                    msg.Text = Api.Str(r, "reason");
                    return;
                }
                // Stops the resend countdown before the form closes.
                timer.Stop();
                main.Say("Đã tạo tài khoản " + name.Text.Trim().ToLower() + " (email đã xác thực). Đăng nhập để chơi.", false);
                Close();
            }
            catch (Exception ex)
            {
                // Test mode shows the exception type and message instead of the generic connection
                // error.
                if (Program.TestMode) msg.Text = "[test] " + ex.GetType().Name + ": " + ex.Message;
                else msg.Text = "Không kết nối được máy chủ.";
            }
        };

        // Disposes the countdown timer created in this constructor.
        FormClosed += (s, e) => timer.Dispose();
    }
}
