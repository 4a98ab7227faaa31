/*
 * Builds a change-password dialog. It shows a username field (or a read-only label for a given
 * user), the current password, a send-code button with a status label, a six-character code field
 * and two new-password fields. Sending posts the username and current password, then keeps the
 * button disabled for 60 seconds while a one-second timer counts down on its text. Finishing
 * checks the code length and that the new passwords match, posts all four values, and on success
 * tells the main form the new password and closes with OK. The `who` delegate supplies the
 * username to both calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

// Đổi mật khẩu tài khoản.
// Hỏi mật khẩu hiện tại, rồi mã gửi về email, rồi mật khẩu mới.
// Gửi lại mã bị giới hạn 60s (đếm lùi tự hiện trên nút).
internal class PasswordForm : SmallForm
{
    /// <summary>
    /// Seconds left before a resend is allowed; set to 60 after a successful send and lowered by
    /// each timer tick.
    /// </summary>
    private int wait;

    /// <summary>
    /// Opens the dialog for a fixed user and saves an image of it to the given PNG path, keeping
    /// both windows far off screen and out of the taskbar.
    /// </summary>
    public static void Snapshot(string png)
    {
        using (MainForm m = new MainForm(true))
        {
            m.StartPosition = FormStartPosition.Manual;
            m.Location = new Point(-4000, -4000);
            m.ShowInTaskbar = false;
            using (PasswordForm f = new PasswordForm(m, "admin"))
            {
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-4000, -4000);
                f.ShowInTaskbar = false;
                f.Show();
                // Processes pending messages so the shown form has laid out and painted before it
                // is captured.
                Application.DoEvents();
                using (Bitmap b = new Bitmap(f.Width, f.Height))
                {
                    MainForm.Render(f, b);
                    b.Save(png, ImageFormat.Png);
                }
            }
        }
    }

    public PasswordForm(MainForm m, string user = null) : base(m, "Đổi mật khẩu")
    {
        // user: đổi ngay trên tài khoản đang chọn, khỏi phải nhập lại tên đăng nhập
        TextBox name = null;
        // With no user given, a text field collects the name; otherwise two labels show it and y
        // moves 60 pixels past them.
        if (user == null)
            name = AddField("Tên đăng nhập", false);
        else
        {
            Controls.Add(new Label
            {
                Text = "TÊN ĐĂNG NHẬP", Font = Theme.F(700, 11), ForeColor = Theme.Label,
                AutoSize = true, Location = new Point(36, y)
            });
            Controls.Add(new Label
            {
                Text = user, Font = Theme.F(600, 15), ForeColor = Theme.Fg, AutoEllipsis = true,
                Size = new Size(284, 28), Location = new Point(36, y + 18)
            });
            y += 60;
        }
        TextBox old = AddField("Mật khẩu hiện tại", true);

        // The button and its status label share one row starting 4 pixels above y, and y then
        // advances 46 pixels.
        PillButton send = new PillButton("Gửi mã")
        {
            Style = BtnStyle.Ghost, Location = new Point(36, y - 4), Size = new Size(124, 40),
            BackColor = Theme.Bg, Font = Theme.F(600, 14), Radius = 10
        };
        Label sent = new Label
        {
            Location = new Point(168, y - 4), Size = new Size(150, 40),
            ForeColor = Theme.Muted, Font = Theme.F(400, 12),
            TextAlign = ContentAlignment.MiddleLeft, Text = "Mã gửi về email của bạn"
        };
        Controls.Add(send);
        Controls.Add(sent);
        y += 46;

        TextBox code = AddField("Mã 6 số trong thư", false);
        // Six characters is also the exact length the finish handler requires.
        code.MaxLength = 6;
        TextBox p1 = AddField("Mật khẩu mới (ít nhất 6 ký tự)", true);
        TextBox p2 = AddField("Nhập lại mật khẩu mới", true);

        // Read at call time, so later edits to the name field are used; with a fixed user the
        // field stays null and is never read.
        Func<string> who = delegate { return user ?? name.Text.Trim(); };

        Timer timer = new Timer { Interval = 1000 };
        timer.Tick += delegate
        {
            // Example: after a send, wait is 60, the first tick shows 59s, and the sixtieth tick
            // reaches 0, stops the timer and re-enables the button.
            wait--;
            if (wait > 0)
                send.Text = "Gửi lại (" + wait + "s)";
            else
            {
                timer.Stop();
                send.Text = "Gửi lại mã";
                send.Enabled = true;
            }
        };

        send.Click += delegate
        {
            if (!send.Enabled) return;
            if (who() == "" || old.Text == "")
            {
                msg.Text = "Nhập tên đăng nhập và mật khẩu hiện tại trước.";
                return;
            }
            msg.Text = "";
            // Disabled and repainted before the call, which returns its result synchronously
            // inside the click handler.
            send.Enabled = false;
            send.Refresh();
            try
            {
                var r = Api.Call("/launcher/password/code",
                    new System.Collections.Generic.Dictionary<string, object> {
                        { "username", who() }, { "password", old.Text } }, null);
                // A rejection shows the server's reason and re-enables the button without starting
                // the countdown.
                if (!Api.Ok(r))
                {
                    msg.Text = Api.Str(r, "reason");
                    send.Enabled = true;
                    return;
                }
                sent.ForeColor = Theme.Accent;
                sent.Text = "Đã gửi mã tới " + Api.Str(r, "sent_to");
                // The countdown starts only after a successful send; the button stays disabled
                // until the timer re-enables it.
                wait = 60;
                send.Text = "Gửi lại (60s)";
                timer.Start();
                code.Focus();
            }
            catch (Exception) { msg.Text = "Không kết nối được máy chủ."; send.Enabled = true; }
        };

        Finish("Đổi mật khẩu").Click += delegate
        {
            if (code.Text.Trim().Length != 6)
            { msg.Text = "Bấm Gửi mã rồi nhập đủ 6 số trong thư."; return; }
            if (p1.Text != p2.Text)
            { msg.Text = "Hai mật khẩu mới không khớp."; return; }
            try
            {
                var r = Api.Call("/launcher/password",
                    new System.Collections.Generic.Dictionary<string, object> {
                        { "username", who() }, { "password", old.Text },
                        { "newpassword", p1.Text }, { "code", code.Text.Trim() } },
                    null);
                if (!Api.Ok(r))
                {
                    msg.Text = Api.Str(r, "reason");
                    return;
                }
                // On success the countdown is stopped before the main form learns the new password
                // and the dialog closes with OK.
                timer.Stop();
                main.PasswordChanged(who(), p1.Text);
                main.Say("Đã đổi mật khẩu.", false);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception) { msg.Text = "Không kết nối được máy chủ."; }
        };

        // The timer is created per dialog, so it is disposed when the dialog closes.
        FormClosed += delegate { timer.Dispose(); };
    }
}
