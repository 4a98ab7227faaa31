/*
 * Builds the account dialog and the local avatar store behind it. AccountForm lays out its rows
 * top to bottom by advancing the shared cursor y, then asks the main form for Telegram status.
 * Callbacks from TelegramStatus, TelegramInvite and TelegramLink flow into ApplyTg, TgResult and
 * LinkResult, which update the same three labels and the group button. A timer started by PollTg
 * re-asks for status until linking is seen or ten minutes pass. Avatar crops a picked image to a
 * square PNG per account, and AvatarBox paints it through Avatar.Draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Modal account dialog whose DialogResult tells the caller what to do next: OK for a plain close
/// when the email is verified, Abort for the verify-email button, Retry for change password.
/// </summary>
class AccountForm : SmallForm
{
    /// <summary>
    /// ApplyTg shows TgHint when the account is linked but not in the group, and TgHintNew when it
    /// is not linked at all.
    /// </summary>
    public const string TgHint = "Link riêng, vào thẳng nhóm, không cần chờ duyệt.";
    public const string TgHintNew = "Chưa vào nhóm: bấm Vào nhóm Telegram. Đã ở trong nhóm: bấm Liên kết ở trên.";

    readonly PillButton tg;
    readonly Label tgMsg, tgVal, tgAct;
    /// <summary>
    /// tgOpen is true only when the last status was linked and in the group, and switches the big
    /// button from requesting an invite to opening the fixed invite. tgJoin is set once an invite
    /// was received, so polling then also waits for in_group.
    /// </summary>
    bool tgOpen, tgJoin;
    /// <summary>
    /// Created on the first PollTg call and reused afterwards. It is disposed when the form closes.
    /// </summary>
    System.Windows.Forms.Timer tgPoll;
    DateTime tgPollEnd;

    // Render the real window off-screen and save it as a PNG.
    public static void Snapshot(string png, bool ok, string mode = "account")
    {
        using (var hidden = new MainForm(true) {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000),
            ShowInTaskbar = false })
        using (var f = new AccountForm(hidden, "admin", ok ? "admin@mail.example" : "", ok) {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000),
            ShowInTaskbar = false })
        {
            // mode picks the state to draw: "accountlinked" fakes a linked member, any other mode
            // fakes an unlinked account, and "accounttg" additionally fakes a fresh invite one day
            // long.
            if (mode == "accountlinked")
                f.ApplyTg(new Dictionary<string, object> { { "result", true }, { "linked", true },
                    { "username", "o3player" }, { "name", "O3 Player" }, { "in_group", true } });
            else
                f.ApplyTg(new Dictionary<string, object> { { "result", true }, { "linked", false } });
            if (mode == "accounttg")
                f.TgResult(new Dictionary<string, object> { { "result", true },
                    { "link", "https://t.me/+example" }, { "expires_at", Social.Now() + 86400 } }, false);
            // TgResult starts polling, so the timer is stopped here to keep it from calling the
            // server during a snapshot.
            if (f.tgPoll != null) f.tgPoll.Stop();
            f.Show();
            // Lets the shown form finish layout and painting before it is copied into the bitmap.
            Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                MainForm.Render(f, bmp);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    /// <summary>
    /// Shows the dialog owned by m and disposes it afterwards. Closing it with the window's close
    /// box yields the WinForms default result, Cancel.
    /// </summary>
    public static DialogResult Open(MainForm m, string user, string email, bool ok)
    {
        using (var f = new AccountForm(m, user, email, ok)) return f.ShowDialog(m);
    }

    /// <summary>
    /// The title and the tgVal label start in a pending state until the TelegramStatus callback at
    /// the end of the constructor arrives and ApplyTg fills them in.
    /// </summary>
    AccountForm(MainForm m, string user, string email, bool ok) : base(m, "Tài khoản")
    {
        // Avatar — the picture is purely local.
        var pic = new AvatarBox(user, m.AvatarImage)
            { Location = new Point(36, y), Size = new Size(56, 56) };
        var change = new Label {
            Text = "Đổi ảnh đại diện", Font = Theme.F(600, 14), ForeColor = Theme.Accent,
            AutoSize = true, Location = new Point(106, y + 6), Cursor = Cursors.Hand, BackColor = Theme.Bg };
        var remove = new Label {
            Text = "Bỏ ảnh", Font = Theme.F(400, 13), ForeColor = Theme.Muted,
            AutoSize = true, Location = new Point(106, y + 31), Cursor = Cursors.Hand,
            BackColor = Theme.Bg, Visible = m.AvatarImage != null };
        // Shared by the picture and the change link. Avatar.Choose has already saved the file, so
        // this only pushes the new image to the main form and this box.
        EventHandler choose = (s, e) => {
            var img = Avatar.Choose(this, user);
            if (img == null) return;
            m.SetAvatar(img);
            pic.Img = img;
            pic.Invalidate();
            remove.Visible = true;
        };
        pic.Click += choose;
        change.Click += choose;
        // Deletes the saved file, then clears the image in both places and hides the remove link
        // again.
        remove.Click += (s, e) => {
            Avatar.Remove(user);
            m.SetAvatar(null);
            pic.Img = null;
            pic.Invalidate();
            remove.Visible = false;
        };
        Controls.Add(pic);
        Controls.Add(change);
        Controls.Add(remove);
        y += 72;
        Row("TÊN ĐĂNG NHẬP", user, Theme.Fg);
        Row("EMAIL", email != "" ? email : "Chưa có", email != "" ? Theme.Fg : Theme.Muted);
        Row("TRẠNG THÁI EMAIL", ok ? "✓  Đã xác thực" : "!  Chưa xác thực", ok ? Theme.Accent : Theme.Warn);
        if (!ok)
        {
            Controls.Add(new Label {
                Text = "Xác thực email để được hỗ trợ lấy lại mật khẩu khi quên. Hạn chót: hết ngày 21/11/2026.",
                ForeColor = Theme.Muted, Font = Theme.F(400, 13), Location = new Point(36, y), Size = new Size(284, 40) });
            y += 46;
        }

        Controls.Add(new Label {
            Text = "TELEGRAM", Font = Theme.F(700, 11), ForeColor = Theme.Label,
            AutoSize = true, Location = new Point(36, y) });
        tgVal = new Label { Name = "tgVal", Text = "Đang kiểm tra…", Font = Theme.F(600, 15),
            ForeColor = Theme.Muted, AutoEllipsis = true, Size = new Size(200, 28),
            Location = new Point(36, y + 18), BackColor = Theme.Bg };
        tgAct = new Label { Name = "tgAct", Text = "Liên kết", Font = Theme.F(600, 14),
            ForeColor = Theme.Accent, AutoSize = true, Cursor = Cursors.Hand,
            BackColor = Theme.Bg, Visible = false };
        Controls.Add(tgVal);
        Controls.Add(tgAct);
        // Right-aligns the link action against x = 320, the right edge of the 284-wide column that
        // starts at 36. A label 60 px wide lands at x = 260.
        tgAct.Location = new Point(320 - tgAct.PreferredWidth, y + 21);
        y += 56;

        tg = new PillButton("Vào nhóm Telegram") { Style = BtnStyle.Ghost,
            Location = new Point(36, y), Size = new Size(284, 46),
            BackColor = Theme.Bg, Font = Theme.F(600, 15) };
        tgMsg = new Label { Name = "tgMsg", Text = TgHint, ForeColor = Theme.Muted,
            Font = Theme.F(400, 12), Location = new Point(36, y + 50), Size = new Size(284, 34),
            BackColor = Theme.Bg };

        // Link or open the group — one click, no chat to type into.
        tg.Click += (s, e) => {
            // Ignores clicks while an invite request is still in flight; TgResult re-enables the
            // button.
            if (!tg.Enabled) return;
            if (tgOpen)
            {
                // Open the constant public invite — never hit the API for this.
                MainForm.Open("https://t.me/+InviteCodeExample");
            }
            else
            {
                tg.Enabled = false;
                tgMsg.ForeColor = Theme.Muted;
                tgMsg.Text = "Đang lấy link…";
                // The IsDisposed guard drops a reply that arrives after the dialog was closed.
                m.TelegramInvite(r => { if (!IsDisposed) TgResult(r, true); });
            }
        };
        tgAct.Click += (s, e) => {
            // Same in-flight guard as the group button; LinkResult re-enables the action.
            if (!tgAct.Enabled) return;
            tgAct.Enabled = false;
            tgMsg.ForeColor = Theme.Muted;
            tgMsg.Text = "Đang lấy mã liên kết…";
            m.TelegramLink(r => { if (!IsDisposed) LinkResult(r, true); });
        };
        Controls.Add(tg);
        Controls.Add(tgMsg);
        y += 90;
        // The initial status check; ApplyTg decides which button text, hint and link action are
        // shown.
        m.TelegramStatus(r => { if (!IsDisposed) ApplyTg(r); });
        // Stops the status timer so it cannot call the server or touch this form after closing.
        FormClosed += (s, e) => { if (tgPoll != null) tgPoll.Dispose(); };

        var done = Finish(ok ? "Đóng" : "Xác thực ngay");
        done.Click += (s, e) => {
            // Abort is how an unverified user asks to verify now.
            DialogResult = ok ? DialogResult.OK : DialogResult.Abort;
            Close();
        };
        if (ok)
        {
            // Narrower so both buttons fit side by side.
            done.Width = 138;
            var pw = new PillButton("Đổi mật khẩu")
            {
                Style = BtnStyle.Ghost,
                Location = new Point(done.Right + 8, done.Top),
                Size = new Size(138, done.Height),
                BackColor = Theme.Bg,
                Font = Theme.F(600, 15)
            };
            // Retry signals the caller to open password change.
            pw.Click += (s, e) => { DialogResult = DialogResult.Retry; Close(); };
            Controls.Add(pw);
        }
        // The height follows the final y, plus 84 px for the bottom button row.
        ClientSize = new Size(352, y + 84);
    }

    // Got an invite link: open it if asked to, then show when it expires.
    void TgResult(Dictionary<string, object> r, bool open)
    {
        // Re-enabled on every outcome, so a failure can be retried at once.
        tg.Enabled = true;
        var link = Api.Str(r, "link");
        // A reply counts as usable only when it succeeds and its link has the Telegram prefix;
        // anything else is treated as an error.
        if (!Api.Ok(r) || !link.StartsWith("https://t.me/", StringComparison.Ordinal))
        {
            var why = Api.Str(r, "reason");
            // A failure that says the user already joined is shown in the muted color rather than
            // red.
            tgMsg.ForeColor = J.B(r, "joined") ? Theme.Muted : Theme.Red;
            tgMsg.Text = why != "" ? why : "Chưa lấy được link, thử lại sau ít phút.";
            return;
        }
        if (open) MainForm.Open(link);
        var exp = J.L(r, "expires_at");
        tgMsg.ForeColor = Theme.Accent;
        // An expires_at of 0 or less omits the time. Otherwise the time is converted by
        // Social.Local and formatted as hour:minute day/month.
        tgMsg.Text = "Đã mở link trong trình duyệt. Link dùng 1 lần" +
            (exp > 0 ? ", hạn đến " + Social.Local(exp).ToString("HH:mm dd/MM") : "") + ".";
        // Marks that an invite was handed out, so ApplyTg keeps polling until in_group is
        // reported.
        tgJoin = true;
        PollTg();
    }

    /// <summary>
    /// Applies a status reply to the Telegram row, the link action, the button text and the hint,
    /// and stops polling once the wait is over.
    /// </summary>
    void ApplyTg(Dictionary<string, object> r)
    {
        var linked = J.B(r, "linked");
        var inGroup = J.B(r, "in_group");
        // A failed reply that also lacks linked shows a dash and offers the link action, leaving
        // the button and hint unchanged.
        if (!Api.Ok(r) && !linked)
        {
            tgVal.Text = "—";
            tgVal.ForeColor = Theme.Muted;
            tgAct.Visible = true;
            return;
        }
        var u = J.S(r, "username");
        var name = J.S(r, "name");
        // A linked account shows "@" plus the username, else the display name, else a generic
        // linked text. For example, username "o3player" becomes "@o3player".
        tgVal.Text = linked ? (u != "" ? "@" + u : name != "" ? name : "Đã liên kết") : "Chưa liên kết";
        tgVal.ForeColor = linked ? Theme.Fg : Theme.Muted;
        tgAct.Visible = !linked;
        tgOpen = linked && inGroup;
        tg.Text = tgOpen ? "Mở nhóm Telegram" : "Vào nhóm Telegram";
        // Keeps an accent-colored success message from TgResult or LinkResult while the account is
        // still unlinked. Once linked, the status hint always replaces it.
        if (tgMsg.ForeColor != Theme.Accent || linked)
        {
            tgMsg.ForeColor = Theme.Muted;
            tgMsg.Text = tgOpen ? "Đã liên kết, đang ở trong nhóm." :
                         linked ? TgHint : TgHintNew;
        }
        // Polling notices that linking finished, so it stops at the first linked status; after an
        // invite it waits for in_group too. Otherwise it stops when the deadline set in PollTg passes.
        if (linked && (inGroup || !tgJoin) && tgPoll != null) tgPoll.Stop();
    }

    /// <summary>
    /// Handles three outcomes: a valid bot link is opened and polling starts, a reply saying the
    /// account is already linked is shown as status, and anything else shows the server reason or a
    /// fallback in red.
    /// </summary>
    void LinkResult(Dictionary<string, object> r, bool open)
    {
        tgAct.Enabled = true;
        var link = Api.Str(r, "link");
        if (Api.Ok(r) && link.StartsWith("https://t.me/", StringComparison.Ordinal))
        {
            if (open) MainForm.Open(link);
            tgMsg.ForeColor = Theme.Accent;
            tgMsg.Text = "Đã mở Telegram: bấm Start (Bắt đầu) trong chat với bot để liên kết. Mã dùng trong 10 phút.";
            PollTg();
        }
        else if (J.B(r, "linked"))
        {
            ApplyTg(r);
        }
        else
        {
            var why = Api.Str(r, "reason");
            tgMsg.ForeColor = Theme.Red;
            tgMsg.Text = why != "" ? why : "Chưa lấy được mã liên kết, thử lại sau ít phút.";
        }
    }

    void PollTg()
    {
        // Each call pushes the deadline ten minutes ahead, so a second request restarts the full
        // wait.
        tgPollEnd = DateTime.UtcNow.AddMinutes(10);
        if (tgPoll == null)
        {
            // At a 3-second interval, ten minutes allows about 200 status requests.
            tgPoll = new System.Windows.Forms.Timer { Interval = 3000 };
            tgPoll.Tick += (s, e) => {
                if (DateTime.UtcNow > tgPollEnd) { tgPoll.Stop(); return; }
                // Only successful replies are applied, so a failed poll never replaces the shown
                // state with a dash.
                main.TelegramStatus(x => { if (!IsDisposed && Api.Ok(x)) ApplyTg(x); });
            };
        }
        tgPoll.Start();
    }

    /// <summary>
    /// Adds a caption and a value label at the current y and moves y down by 56, the same step used
    /// for the Telegram row.
    /// </summary>
    void Row(string caption, string value, Color c)
    {
        Controls.Add(new Label {
            Text = caption, Font = Theme.F(700, 11), ForeColor = Theme.Label,
            AutoSize = true, Location = new Point(36, y) });
        Controls.Add(new Label {
            Text = value, Font = Theme.F(600, 15), ForeColor = c,
            AutoEllipsis = true, Size = new Size(284, 28), Location = new Point(36, y + 18) });
        y += 56;
    }
}

// Profile pictures: chosen by the user in their file manager, cropped to a square
// and stored as a small PNG per account under %LOCALAPPDATA%\O3Memories\avatars.
// It never leaves the machine — nothing is uploaded.
static class Avatar
{
    /// <summary>
    /// Side length in pixels of every stored avatar.
    /// </summary>
    const int Px = 128;

    /// <summary>
    /// Test mode keeps avatars next to the executable instead of the per-user local application
    /// data folder.
    /// </summary>
    static string Dir
    {
        get
        {
            return Program.TestMode
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "avatars")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanvaFen", "avatars");
        }
    }

    /// <summary>
    /// Lowercases the account and keeps only a-z, 0-9, '_', '.' and '-', so "Ab C!" becomes
    /// "abc.png". A null or fully filtered name maps to "_.png".
    /// </summary>
    static string FileOf(string account)
    {
        var safe = new string((account ?? "").ToLowerInvariant()
            .Where(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '.' || ch == '-').ToArray());
        return Path.Combine(Dir, (safe == "" ? "_" : safe) + ".png");
    }

    /// <summary>
    /// Returns a copy decoded in memory, or null when there is no file or anything fails while
    /// reading it.
    /// </summary>
    public static Image Load(string account)
    {
        try
        {
            var f = FileOf(account);
            if (!File.Exists(f)) return null;
            // Copy to memory: Image.FromFile keeps the file locked for the whole
            // lifetime of the image, which would make "Remove" and re-choosing fail.
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var src = Image.FromStream(fs))
                return new Bitmap(src);
        }
        catch { return null; }
    }

    // Ask for a picture, center-crop it to a square and save it. Null if the user
    // cancelled or picked something that isn't an image.
    public static Image Choose(IWin32Window owner, string account)
    {
        using (var d = new OpenFileDialog
        {
            Title = "Chọn ảnh đại diện",
            Filter = "Ảnh (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
        })
        {
            if (d.ShowDialog(owner) != DialogResult.OK) return null;
            // Import throws on unreadable or non-image files; this turns that into a warning box
            // and a null result.
            try { return Import(d.FileName, account); }
            catch
            {
                MessageBox.Show(owner, "Không mở được ảnh này. Hãy chọn một file ảnh PNG hoặc JPG khác.",
                    "Ảnh đại diện", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }
    }

    /// <summary>
    /// Decodes the file, center-crops and scales it to Px by Px, saves it as this account's PNG and
    /// returns the new bitmap, which the caller owns.
    /// </summary>
    public static Image Import(string file, string account)
    {
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var src = Image.FromStream(fs))
        {
            // Uses the shorter side as the square. For a 300×200 image, s = 200 and the source
            // square starts at (50, 0), then is scaled to 128×128.
            int s = Math.Min(src.Width, src.Height);
            var dst = new Bitmap(Px, Px);
            using (var g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, Px, Px),
                    new Rectangle((src.Width - s) / 2, (src.Height - s) / 2, s, s),
                    GraphicsUnit.Pixel);
            }
            // Creates the folder on first use; this does nothing if it already exists.
            Directory.CreateDirectory(Dir);
            dst.Save(FileOf(account), System.Drawing.Imaging.ImageFormat.Png);
            return dst;
        }
    }

    /// <summary>
    /// Any error, such as a locked file, is ignored.
    /// </summary>
    public static void Remove(string account)
    {
        try { File.Delete(FileOf(account)); } catch { }
    }

    // Draw the avatar (or the letter placeholder) into a rounded square.
    public static void Draw(Graphics g, Rectangle r, Image img, string account, float radius, float fontPx)
    {
        // The caller's smoothing mode is saved here and restored before the letter is drawn.
        var sm = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Insetting by half a pixel and shrinking by one keeps the one-pixel outline inside r.
        using (var p = Theme.Round(new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1), radius))
        {
            if (img != null)
            {
                // Save and Restore undo the clip and interpolation change so later drawing on g is
                // unaffected.
                var state = g.Save();
                g.SetClip(p);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, r);
                g.Restore(state);
            }
            else
                using (var bg = new SolidBrush(Color.FromArgb(11, 36, 22))) g.FillPath(bg, p);
            using (var pen = new Pen(Color.FromArgb(22, 79, 45))) g.DrawPath(pen, p);
        }
        g.SmoothingMode = sm;
        // The placeholder is the account's first character in upper case, or "?" when the account
        // is null or empty.
        if (img == null)
            using (var f = Theme.F(700, fontPx))
                TextRenderer.DrawText(g,
                    string.IsNullOrEmpty(account) ? "?" : account.Substring(0, 1).ToUpper(), f, r,
                    Theme.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}

// The clickable avatar picture on the account window.
class AvatarBox : Control
{
    /// <summary>
    /// Set by AccountForm after choosing or removing; it must be followed by Invalidate to repaint.
    /// </summary>
    public Image Img;
    readonly string account;

    public AvatarBox(string account, Image img)
    {
        this.account = account;
        this.Img = img;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
        BackColor = Theme.Bg;
    }

    /// <summary>
    /// Uses a 14 px corner radius and a 22 px placeholder letter.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Avatar.Draw(e.Graphics, ClientRectangle, Img, account, 14f, 22f);
    }
}
