/*
 * Three custom-painted WinForms pieces make up the chat UI. SearchBox wraps a borderless TextBox
 * in a rounded frame with a round plus button, and raises Search with the trimmed text. Toast is a
 * borderless, non-activating popup in the bottom-right corner; it auto-hides after a timer that
 * pauses while hovered and reports the sender when clicked. ChatView keeps Msgs in ascending Id
 * order and rebuilds a layout list of Item records with Relayout after every change. It paints
 * only the visible bubbles, offset by scroll, and raises LoadOlder at the top; the caller then
 * clears Loading through AddOlder or LoadFailed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Draws its own frame and button, and keeps the hosted TextBox inset on the left so clicks and
/// paint on the rest of the control stay with SearchBox.
/// </summary>
class SearchBox : Control {
    public readonly TextBox Box;
    /// <summary>
    /// Raised by Enter or by clicking the button, and only when the trimmed text is not empty.
    /// </summary>
    public event Action<string> Search;
    bool hoverBtn;
    /// <summary>
    /// The same colour fills the frame and the TextBox background, so the TextBox blends into the
    /// painted frame.
    /// </summary>
    static readonly Color Fill = Color.FromArgb(13, 26, 19);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

    public SearchBox(Color back) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = back;
        Cursor = Cursors.IBeam;
        Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Fill, ForeColor = Theme.Fg, Font = Theme.F(400, 13f), MaxLength = 20 };
        Controls.Add(Box);
        // 0x1501 is EM_SETCUEBANNER, and wParam 1 keeps the hint visible while the box has focus;
        // it is sent on HandleCreated because the message needs the native handle.
        Box.HandleCreated += (s, e) => SendMessage(Box.Handle, 0x1501, (IntPtr)1, "Thêm bạn: tên tài khoản");
        // The border colour depends on Box.Focused, so focus changes repaint the frame.
        Box.GotFocus += (s, e) => Invalidate();
        Box.LostFocus += (s, e) => Invalidate();
        Box.KeyDown += (s, e) => {
            // SuppressKeyPress stops the key reaching the TextBox, which avoids the default beep
            // on Enter.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Go(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Box.Text = ""; }
        };
        Size = new Size(220, 36);
    }

    void Go() {
        string q = Box.Text.Trim();
        if (q != "" && Search != null) Search(q);
    }

    /// <summary>
    /// A 26px square, 5px from the right and centred vertically; at 220x36 this is X 189, Y 5.
    /// </summary>
    Rectangle Btn { get { return new Rectangle(Width - 31, (Height - 26) / 2, 26, 26); } }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        // Box is null if a resize arrives before the constructor assigns it. The width leaves 12px
        // on the left and 38px for the button, so 220 gives 170.
        if (Box != null) { Box.Width = Width - 12 - 38; Box.Location = new Point(12, (Height - Box.Height) / 2); }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        bool b = Btn.Contains(e.Location);
        Cursor = b ? Cursors.Hand : Cursors.IBeam;
        // Repaints only when the hover state actually flips, not on every mouse move.
        if (b != hoverBtn) { hoverBtn = b; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        if (hoverBtn) { hoverBtn = false; Invalidate(); }
    }
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        // A click anywhere outside the button focuses the text, so the whole frame acts as the
        // input.
        if (Btn.Contains(e.Location)) Go(); else Box.Focus();
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        bool foc = Box.Focused;
        // The half-pixel inset keeps the 1px stroke inside the bounds instead of clipping at the
        // edges.
        using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10f))
        using (var br = new SolidBrush(Fill)) {
            g.FillPath(br, p);
            using (var pen = new Pen(foc ? Theme.Accent : Color.FromArgb(37, 49, 43)))
                g.DrawPath(pen, p);
        }
        Rectangle rc = Btn;
        using (var br = new SolidBrush(hoverBtn ? Color.FromArgb(34, 123, 70) : Color.FromArgb(21, 51, 34)))
            g.FillEllipse(br, rc);
        // The 14px glyph is centred in the 26px button, with 6px on each side.
        Theme.DrawGlyph(g, Glyph.Plus, new RectangleF(rc.X + 6, rc.Y + 6, 14, 14), hoverBtn ? Color.White : Theme.Accent, 2.2f);
    }
}

// Bong bóng nổi góc dưới phải cho phần thư bay tới khi không thấy chat.
// Không giật focus, tắt sau 6 giây, chạm là mở Chat đúng người.
class Toast : Form {
    public event Action<string> Clicked;
    public string Who { get { return who; } }

    string who = "", head = "", text = "";
    /// <summary>
    /// Auto-hide countdown; Pop restarts it and hovering pauses it.
    /// </summary>
    readonly Timer timer = new Timer { Interval = 6000 };

    public Toast() {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual; TopMost = true;
        BackColor = Theme.Card; DoubleBuffered = true; Cursor = Cursors.Hand;
        ClientSize = new Size(320, 78);
        using (var p = Theme.Round(new RectangleF(0, 0, 320, 78), 12f)) Region = new Region(p);
        timer.Tick += (s, e) => { timer.Stop(); Hide(); };
        MouseEnter += (s, e) => timer.Stop();
        // Leaving restarts the full 6 seconds rather than resuming where the countdown stopped.
        MouseLeave += (s, e) => timer.Start();
        // Passes the who set by the latest Pop, so the click opens the most recent sender.
        MouseClick += (s, e) => { timer.Stop(); Hide(); if (Clicked != null) Clicked(who); };
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
        // Adds WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TOPMOST, so showing the toast takes no
        // focus and it stays out of the taskbar and Alt+Tab.
        get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080 | 0x00000008; return p; }
    }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }

    /// <summary>
    /// One instance is reused: each call replaces the content, moves it 16px inside the primary
    /// screen's working area, shows it if hidden and restarts the countdown.
    /// </summary>
    public void Pop(string who, string head, string text) {
        this.who = who; this.head = head; this.text = Social.OneLine(text);
        Rectangle wa = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(wa.Right - Width - 16, wa.Bottom - Height - 16);
        Invalidate();
        if (!Visible) Show();
        timer.Stop(); timer.Start();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using (GraphicsPath p = Theme.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 12f))
        using (var pen = new Pen(Color.FromArgb(110, Theme.Accent), 1.2f)) g.DrawPath(pen, p);
        Social.Face(g, new Rectangle(14, 19, 40, 40), who, null, BackColor);
        using (Font f = Theme.F(700, 14f))
            TextRenderer.DrawText(g, head, f, new Rectangle(66, 13, Width - 80, 20), Theme.Fg,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        using (Font f = Theme.F(400, 13f))
            TextRenderer.DrawText(g, text, f, new Rectangle(66, 35, Width - 80, 34), Theme.Body,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}
// Dòng tin nhắn trong cuộc: bong bóng ở phía mình/bạn, ngày, giờ, đã xem.
// scroll 0 kéo tới tin đầu cache → LoadOlder.
class ChatView : Control {
    /// <summary>
    /// Cached layout for one message. Y is in content coordinates before scrolling, W/H is the
    /// bubble size, Text is the measured text size, Above is the day label and Below is the time or
    /// seen footer.
    /// </summary>
    sealed class Item { public SocialMsg M; public bool Mine; public string Above, Below; public int Y, W, H; public Size Text; }
    readonly List<Item> items = new List<Item>();
    /// <summary>
    /// Pad is the side margin of the view; BX and BY are the bubble's inner padding.
    /// </summary>
    const int Pad = 14, BX = 12, BY = 8;
    const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
    static readonly Font BodyFont = Theme.F(400, 14f), SmallFont = Theme.F(400, 11f);
    static readonly Font DayFont = Theme.F(600, 11f), EmptyFont = Theme.F(400, 13f);

    /// <summary>
    /// Me is compared with each message's From to choose the side; Empty is the text shown when
    /// there are no messages.
    /// </summary>
    public string Me = "", Empty = "";
    public readonly List<SocialMsg> Msgs = new List<SocialMsg>();
    /// <summary>
    /// More means older messages can be requested and Loading means a request is pending; either
    /// one reserves 24px at the top for a status line.
    /// </summary>
    public bool More, Loading;
    public event Action LoadOlder;
    /// <summary>
    /// scroll is the pixel offset into the content; total is the content height computed by
    /// Relayout.
    /// </summary>
    int scroll, total;
    ContextMenuStrip menu;

    public ChatView() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
    }

    public int ScrollPos { get { return scroll; } }
    /// <summary>
    /// Counts as being at the bottom when within 6px of the maximum scroll.
    /// </summary>
    public bool AtBottom { get { return scroll >= total - Height - 6; } }
    public void ScrollToBottom() { scroll = Math.Max(0, total - Height); Invalidate(); }
    public long FirstId { get { return Msgs.Count > 0 ? Msgs[0].Id : 0; } }
    public long LastFromPeer {
        // Id of the newest message not sent by Me, or 0 if there is none.
        get { SocialMsg m = Msgs.LastOrDefault(x => x.From != Me); return m != null ? m.Id : 0; }
    }

    public void SetAll(IEnumerable<SocialMsg> ms, bool more) {
        Msgs.Clear(); Msgs.AddRange(ms.OrderBy(m => m.Id));
        More = more; Loading = false; Relayout(); ScrollToBottom();
    }
    /// <summary>
    /// Returns false for an Id already present, only carrying a newly set Read flag over to it.
    /// down is read before Relayout changes total, so the view follows new messages only if it was
    /// already at the bottom or the message is our own.
    /// </summary>
    public bool Add(SocialMsg m) {
        var dup = Msgs.FirstOrDefault(x => x.Id == m.Id);
        if (dup != null) {
            if (m.Read && !dup.Read) { dup.Read = true; Relayout(); Invalidate(); }
            return false;
        }
        bool down = AtBottom || m.From == Me;
        int i = Msgs.Count;
        while (i > 0 && Msgs[i - 1].Id > m.Id) i--;
        Msgs.Insert(i, m);
        Relayout();
        if (down) ScrollToBottom(); else Invalidate();
        return true;
    }
    public void AddOlder(List<SocialMsg> older, bool more) {
        int was = total;
        foreach (SocialMsg m in older) if (!Msgs.Any(x => x.Id == m.Id)) Msgs.Add(m);
        Msgs.Sort((a, b) => a.Id.CompareTo(b.Id));
        More = more; Loading = false;
        Relayout();
        // Shifts scroll by the added height so the same message stays in view; total going from
        // 1000 to 1600 at scroll 0 gives scroll 600.
        scroll = Math.Max(0, Math.Min(scroll + total - was, Math.Max(0, total - Height)));
        Invalidate();
    }
    /// <summary>
    /// Clears Loading so that scrolling to the top can request again.
    /// </summary>
    public void LoadFailed() { Loading = false; Invalidate(); }
    /// <summary>
    /// Marks our own messages up to id as read; the seen footer changes heights, so layout is
    /// rebuilt while keeping bottom anchoring.
    /// </summary>
    public void SeenUpTo(long id) {
        bool hit = false;
        foreach (SocialMsg m in Msgs)
            if (m.From == Me && m.Id <= id && !m.Read) { m.Read = true; hit = true; }
        if (hit) { bool bot = AtBottom; Relayout(); if (bot) ScrollToBottom(); else Invalidate(); }
    }

    /// <summary>
    /// Expects a date with no time part, as Relayout passes .Date, since it compares against today
    /// and yesterday exactly.
    /// </summary>
    static string DayText(DateTime d) {
        DateTime today = DateTime.Now.Date;
        if (d == today) return "Hôm nay";
        if (d == today.AddDays(-1)) return "Hôm qua";
        return d.ToString("dd/MM/yyyy");
    }

    void Relayout() {
        items.Clear();
        // Starts below the 24px status line whenever that line is drawn.
        int y = 10 + (More || Loading ? 24 : 0);
        // Text wraps at 78% of the usable width, with a floor of 120, minus bubble padding; Width
        // 400 gives 283 - 24 = 259.
        int maxW = Math.Max(120, (int)((Width - Pad * 2 - 8) * 0.78)) - BX * 2;
        int lastMine = -1;
        // Only our own latest message can carry the seen mark.
        for (int i = Msgs.Count - 1; i >= 0; i--) if (Msgs[i].From == Me) { lastMine = i; break; }
        for (int i = 0; i < Msgs.Count; i++) {
            SocialMsg m = Msgs[i], prev = i > 0 ? Msgs[i - 1] : null, next = i + 1 < Msgs.Count ? Msgs[i + 1] : null;
            DateTime day = Social.Local(m.At).Date;
            Item it = new Item { M = m, Mine = m.From == Me };
            // A new day adds 32px for its separator; a change of sender or an At gap of 300 or
            // more adds 8px.
            if (prev == null || Social.Local(prev.At).Date != day) { it.Above = DayText(day); y += 32; }
            else if (prev.From != m.From || m.At - prev.At >= 300) y += 8;
            Size ts = TextRenderer.MeasureText(m.Text, BodyFont, new Size(maxW, 10000), Wrap);
            // The 2px slack keeps drawing from wrapping differently than the measurement.
            it.Text = new Size(Math.Min(maxW, ts.Width) + 2, ts.Height);
            it.W = it.Text.Width + BX * 2;
            it.H = it.Text.Height + BY * 2;
            it.Y = y;
            y += it.H + 3;
            // The time is shown only at the end of a run: the last message, or before a change of
            // sender, a gap of 300 or more, or a new day.
            string b = (next == null || next.From != m.From || next.At - m.At >= 300 || Social.Local(next.At).Date != day)
                ? Social.Local(m.At).ToString("HH:mm") : null;
            if (i == lastMine && m.Read) b = (b != null ? b + " · " : "") + "Đã xem";
            if (b != null) { it.Below = b; y += 17; }
            items.Add(it);
        }
        total = y + 10;
        // Re-clamps scroll because the content may have shrunk.
        scroll = Math.Max(0, Math.Min(scroll, Math.Max(0, total - Height)));
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); bool bot = AtBottom; Relayout(); if (bot) ScrollToBottom(); }

    /// <summary>
    /// Hitting the top with More set raises LoadOlder once; Loading blocks repeats until AddOlder
    /// or LoadFailed.
    /// </summary>
    void ScrollTo(int s) {
        scroll = Math.Max(0, Math.Min(s, Math.Max(0, total - Height)));
        Invalidate();
        if (scroll == 0 && More && !Loading && LoadOlder != null) { Loading = true; Invalidate(); LoadOlder(); }
    }
    /// <summary>
    /// One wheel notch (120) moves 60px.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ScrollTo(scroll - e.Delta * 60 / 120); }

    /// <summary>
    /// Our own bubbles are right-aligned and also keep 8px free on the right; subtracting scroll
    /// turns content Y into view Y.
    /// </summary>
    Rectangle Bubble(Item it) { return new Rectangle(it.Mine ? Width - 8 - Pad - it.W : Pad, it.Y - scroll, it.W, it.H); }
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Right) return;
        Item it = items.FirstOrDefault(x => Bubble(x).Contains(e.Location));
        if (it == null) return;
        // Each right-click builds a new menu, so the previous one, closed by now, is released first.
        if (menu != null) { menu.Dispose(); menu.Font.Dispose(); }
        ContextMenuStrip cm = menu = new ContextMenuStrip {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()), ShowImageMargin = false,
            BackColor = Theme.Card, Font = Theme.F(400, 14f)
        };
        string text = it.M.Text;
        // The text is captured now, and clipboard errors are caught so the menu action does not
        // throw.
        cm.Items.Add("Sao chép", null, (s, a) => { try { Clipboard.SetText(text); } catch (Exception) { } });
        foreach (ToolStripItem mi in cm.Items) mi.ForeColor = Theme.Fg;
        cm.Show(this, e.Location);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        if (Msgs.Count == 0 && !Loading)
            TextRenderer.DrawText(g, Empty, EmptyFont, new Rectangle(30, Height / 2 - 30, Width - 60, 60),
                Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        // Drawn at content y 8, so the status line scrolls away with the messages.
        if (More || Loading)
            TextRenderer.DrawText(g, Loading ? "Đang tải tin cũ…" : "Cuộn lên để xem tin cũ hơn", SmallFont,
                new Rectangle(0, 8 - scroll, Width - 8, 16), Theme.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        foreach (Item it in items) {
            Rectangle r = Bubble(it);
            // Skips bubbles fully off screen, with margins so the day label above and the footer
            // below still get drawn.
            if (r.Bottom + 20 < 0 || r.Y - 34 > Height) continue;
            if (it.Above != null) {
                // The label is centred, and lines run from each side margin to 10px short of it.
                int yy = r.Y - 25, w = TextRenderer.MeasureText(it.Above, DayFont, Size.Empty, TextFormatFlags.NoPadding).Width, cx = (Width - 8) / 2;
                using (var pen = new Pen(Color.FromArgb(30, 42, 35))) {
                    g.DrawLine(pen, Pad, yy + 7, cx - w / 2 - 10, yy + 7);
                    g.DrawLine(pen, cx + w / 2 + 10, yy + 7, Width - 8 - Pad, yy + 7);
                }
                TextRenderer.DrawText(g, it.Above, DayFont, new Rectangle(cx - w / 2 - 2, yy, w + 4, 15), Theme.Dim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            using (GraphicsPath p = Theme.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 12f))
            using (var br = new SolidBrush(it.Mine ? Color.FromArgb(26, 96, 57) : Color.FromArgb(22, 35, 28))) {
                g.FillPath(br, p);
                // Only peer bubbles get an outline.
                if (!it.Mine) using (var pen = new Pen(Color.FromArgb(36, 50, 42))) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, it.M.Text, BodyFont, new Rectangle(r.X + BX, r.Y + BY, it.Text.Width, it.Text.Height + 2), Theme.Fg,
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            if (it.Below != null)
                TextRenderer.DrawText(g, it.Below, SmallFont, new Rectangle(it.Mine ? r.Right - 220 : r.X + 2, r.Bottom + 2, 218, 15), Theme.Dim,
                    (it.Mine ? TextFormatFlags.Right : 0) | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
        Social.Scrollbar(g, this, scroll, total, false);
    }
}
