/*
 * A custom-painted control that turns a SocialData snapshot into one scrollable column of rows and
 * paints them itself, with no child controls. Rebuild flattens the sections into Row records with
 * fixed content-space Y offsets and a total height, and the owner must call it again whenever
 * Data, Note or Collapsed changes. OnPaint and the hit tests both subtract the shared scroll
 * offset from those offsets, and both get button rectangles from Buttons, so what is drawn and
 * what is clicked stay aligned. Mouse handlers track hover, scrollbar dragging and section
 * toggling, and clicks are passed to the owner through the Open, Act and Menu events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// One flat, scrollable list of recents + friends, drawn in a single pass —
// no per-row child controls, so scrolling/hover never rebuilds layout.
internal class FriendList : Control
{
    /// <summary>
    /// Row heights in pixels; HeadH also serves as the avatar size and as the left indent of
    /// heading and empty-row text.
    /// </summary>
    private const int HeadH = 30, RowH = 44, EmptyH = 28;

    private static readonly Color HoverBg = Color.FromArgb(17, 30, 23);

    /// <summary>
    /// One laid-out line of the list; Kind picks how it is drawn and hit-tested (note, head, empty,
    /// conv, req, friend, in, out, blocked), and Y is its top in unscrolled content coordinates.
    /// </summary>
    private sealed class Row
    {
        public string Kind, Sec, Name, Sub, Right, Status;
        public int Y, H, Unread;
    }

    private readonly List<Row> rows = new List<Row>();
    public  SocialData Data;
    public  string Note = "Đang kết nối máy chủ bạn bè…";
    /// <summary>
    /// Section keys whose rows Rebuild leaves out, so the blocked list and message requests start
    /// collapsed until their heading is clicked.
    /// </summary>
    public  readonly HashSet<string> Collapsed = new HashSet<string> { "blocked", "msgreq" };

    /// <summary>
    /// scroll is the content offset shown at the top of the control and total is the laid-out
    /// content height; dragY is -1 unless a scrollbar thumb drag is in progress, when it holds the
    /// press Y and dragScroll holds the scroll at that moment.
    /// </summary>
    private int scroll, total, dragScroll, dragY = -1;
    private Row  hot;
    private string hotBtn;
    private bool barHot;

    private string flash;
    private bool flashErr;
    private readonly Timer flashTimer = new Timer { Interval = 6000 };

    public event Action<string> Open;
    public event Action<string, string> Act;
    public event Action<string, Point> Menu;

    public FriendList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(6, 15, 10);
        // The timer fires once to hide the banner, so each Flash shows its text for six seconds.
        flashTimer.Tick += (s, e) => { flashTimer.Stop(); flash = null; Invalidate(); };
        Rebuild();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) flashTimer.Dispose();
        base.Dispose(disposing);
    }

    public int Total
    {
        get { return total; }
    }

    public string FlashText
    {
        get { return flash; }
    }

    public void ScrollTo(int y)
    {
        // Clamps to [0, total - Height]: with total 500 and Height 300, ScrollTo(250) gives 200
        // and ScrollTo(-5) gives 0; if the content fits, the upper bound is also 0.
        scroll = Math.Max(0, Math.Min(y, Math.Max(0, total - Height)));
        Invalidate();
    }

    public void Flash(string text, bool err)
    {
        flash = text;
        flashErr = err;
        // Stopping before starting resets the countdown, so a second message that arrives early
        // still gets its full six seconds.
        flashTimer.Stop();
        flashTimer.Start();
        Invalidate();
    }

    public void Rebuild()
    {
        rows.Clear();
        int y = 4;

        // With no data yet, the whole list is one note row with a fixed content height of 80.
        if (Data == null)
        {
            rows.Add(new Row { Kind = "note", Sub = Note, Y = y, H = 70 });
            total = 80;
            ScrollTo(0);
            return;
        }

        // section, heading, unread
        Action<string, string, int> head = (sec, text, unread) =>
        {
            rows.Add(new Row { Kind = "head", Sec = sec, Sub = text, Unread = unread, Y = y, H = HeadH });
            y += HeadH;
        };
        Action<string> empty = text =>
        {
            rows.Add(new Row { Kind = "empty", Sub = text, Y = y, H = EmptyH });
            y += EmptyH;
        };
        Action<string, string, string, string, string, int> row = (kind, name, sub, right, status, unread) =>
        {
            rows.Add(new Row { Kind = kind, Name = name, Sub = sub, Right = right, Status = status, Unread = unread, Y = y, H = RowH });
            y += RowH;
        };

        // The recent heading shows an unread total only while collapsed, because when open each
        // conversation row carries its own badge.
        head("recent", "Gần đây", Collapsed.Contains("recent") ? Data.Recent.Sum(c => c.Unread) : 0);
        if (!Collapsed.Contains("recent"))
        {
            // The empty hint and the rows do not overlap, since only a non-empty list reaches the
            // loop, which shows at most eight conversations.
            if (Data.Recent.Count == 0) empty("Chưa có tin nhắn");
            foreach (SocialPeer c in Data.Recent.Take(8))
                row("conv", c.Name, (c.LastFrom == Data.Me ? "Bạn: " : "") + Social.OneLine(c.LastText), Social.When(c.LastAt), c.Status, c.Unread);
        }

        // This section appears only when requests exist, and its heading always counts every
        // request even though at most twenty rows are listed.
        if (Data.Requests.Count > 0)
        {
            head("msgreq", "Tin nhắn chờ", Data.Requests.Count);
            if (!Collapsed.Contains("msgreq"))
                foreach (SocialPeer kv in Data.Requests.Take(20))
                    row("req", kv.Name, (kv.LastFrom == Data.Me ? "Bạn: " : "") + Social.OneLine(kv.LastText), Social.When(kv.LastAt), "", kv.Unread);
        }

        // Any status other than exactly "offline" counts as online in the heading total.
        int on = Data.Friends.Count(f => f.Status != "offline");
        head("friends", "Bạn của tôi (" + on + "/" + Data.Friends.Count + ")", 0);
        if (!Collapsed.Contains("friends"))
        {
            // Friends are ordered by Social.Rank of their status and then by name with ordinal
            // comparison, so ties break the same way regardless of culture.
            if (Data.Friends.Count == 0) empty("Nhập tên tài khoản ở ô trên để kết bạn");
            foreach (SocialPeer f in Data.Friends.OrderBy(f => Social.Rank(f.Status)).ThenBy(f => f.Name, StringComparer.Ordinal))
                row("friend", f.Name, Social.StatusText(f.Status), "", f.Status, f.Unread);
        }

        head("requests", "Lời mời" + (Data.Incoming.Count > 0 ? " (" + Data.Incoming.Count + ")" : ""), 0);
        if (!Collapsed.Contains("requests"))
        {
            if (Data.Incoming.Count + Data.Outgoing.Count == 0) empty("Không có lời mời");
            foreach (string n in Data.Incoming) row("in", n, "Muốn kết bạn", "", null, 0);
            foreach (string n in Data.Outgoing) row("out", n, "Đã gửi lời mời", "", null, 0);
        }

        head("blocked", "Danh sách chặn (" + Data.Blocked.Count + ")", 0);
        if (!Collapsed.Contains("blocked"))
        {
            if (Data.Blocked.Count == 0) empty("Chưa chặn ai");
            foreach (string n in Data.Blocked) row("blocked", n, "Đã chặn", "", null, 0);
        }

        // Ten pixels of bottom padding follow the last row.
        total = y + 10;
        // The old Row objects were discarded by the Clear, so the hover references are dropped
        // rather than left pointing at rows that no longer exist.
        hot = null;
        hotBtn = null;
        // Re-clamping the current offset keeps the view in place, but pulls it back if the content
        // shrank, for example after a section collapsed.
        ScrollTo(scroll);
    }

    // Action buttons a row carries, mapped onto its full width so the paint and
    // the hit test can never disagree.
    private static List<KeyValuePair<string, Rectangle>> Buttons(Row r, int y, int w)
    {
        // Rectangles are measured from the right edge w: with w = 300, accept spans x 236-261 and
        // decline 267-292, both 10 px below the row top.
        var btns = new List<KeyValuePair<string, Rectangle>>();
        if (r == null) return btns;

        if (r.Kind == "in")
        {
            btns.Add(new KeyValuePair<string, Rectangle>("accept", new Rectangle(w - 64, y + 10, 25, 25)));
            btns.Add(new KeyValuePair<string, Rectangle>("decline", new Rectangle(w - 33, y + 10, 25, 25)));
        }
        else if (r.Kind == "out") btns.Add(new KeyValuePair<string, Rectangle>("cancel", new Rectangle(w - 33, y + 10, 25, 25)));
        else if (r.Kind == "blocked") btns.Add(new KeyValuePair<string, Rectangle>("unblock", new Rectangle(w - 76, y + 10, 68, 25)));
        return btns;
    }

    // ---- painting ----------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Eight pixels on the right stay clear of the scrollbar; Buttons and the hit test use the
        // same Width - 8.
        int w = Width - 8;

        foreach (Row r in rows)
        {
            int y = r.Y - scroll;
            // Rows wholly above or below the visible area are skipped, so painting cost depends on
            // what is on screen.
            if (y + r.H < 0 || y > Height) continue;

            bool isHot = r == hot;

            if (r.Kind == "note")
            {
                using (Font f = Theme.F(400, 13f))
                    TextRenderer.DrawText(g, r.Sub, f, new Rectangle(16, y + 8, w - 24, r.H), Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
            else if (r.Kind == "head")
            {
                // The chevron points down for an open section and right for a collapsed one, both
                // centred on (18, row top + 15).
                bool open = !Collapsed.Contains(r.Sec);
                float cx = 18, cy = y + 15;
                PointF[] chev = open ? new[] { new PointF(cx - 4.5f, cy - 2.5f), new PointF(cx + 4.5f, cy - 2.5f), new PointF(cx, cy + 3f) }
                                     : new[] { new PointF(cx - 2.5f, cy - 4.5f), new PointF(cx - 2.5f, cy + 4.5f), new PointF(cx + 3f, cy) };
                using (var b = new SolidBrush(isHot ? Theme.Fg : Theme.Muted)) g.FillPolygon(b, chev);

                using (Font f = Theme.F(600, 13f))
                {
                    TextRenderer.DrawText(g, r.Sub, f, new Point(HeadH, y + 7), isHot ? Theme.Fg : Theme.Body, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    // The badge sits 18 px past the measured end of the heading text, so its
                    // position follows the heading length.
                    if (r.Unread > 0) Social.Badge(g, r.Unread, HeadH + TextRenderer.MeasureText(r.Sub, f, Size.Empty, TextFormatFlags.NoPadding).Width + 18, cy);
                }
            }
            else if (r.Kind == "empty")
            {
                using (Font f = Theme.F(400, 12f))
                    TextRenderer.DrawText(g, r.Sub, f, new Rectangle(HeadH, y + 6, w - 34, 18), Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
            else
            {
                bool chat = r.Kind == "conv" || r.Kind == "req";
                bool avatar = chat || r.Kind == "friend";

                Color bg = BackColor;
                // Rows with buttons lose the hover fill while the pointer is over one of their
                // buttons, so only that button lights up; avatar rows keep it.
                if (isHot && (avatar || hotBtn == null))
                {
                    bg = HoverBg;
                    using (GraphicsPath p = Theme.Round(new RectangleF(6, y + 2, w - 6, r.H - 4), 8f))
                    using (var b = new SolidBrush(bg)) g.FillPath(b, p);
                }

                // Portrait + status ring, cut against the same tint so they
                // never show a seam around the disc.
                Social.Face(g, new Rectangle(14, y + 7, HeadH, HeadH), r.Name, avatar ? r.Status : null, bg);

                // Reserves room on the right for what each kind draws there: 72 covers accept and
                // decline, 40 one round button, 84 the unblock pill, 56 the timestamp column, and
                // 36 a friend's unread badge.
                int right = r.Kind == "in" ? 72 : r.Kind == "out" ? 40 : r.Kind == "blocked" ? 84 : chat ? 56 : r.Unread > 0 ? 36 : 6;
                int tx = 54, tw = w - tx - right;

                // Request rows are given an empty status in Rebuild, so they count as offline
                // here, which is why the name colour check below leaves out req.
                bool offline = avatar && (r.Status == "offline" || r.Status == "");
                using (Font f = Theme.F(600, 14f))
                    TextRenderer.DrawText(g, r.Name, f, new Rectangle(tx, y + 5, tw, 20), offline && r.Kind != "req" ? Theme.Body : Theme.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

                using (Font f = Theme.F(400, 12f))
                    TextRenderer.DrawText(g, r.Sub, f, new Rectangle(tx, y + 25, tw, 16), chat && r.Unread > 0 ? Theme.Ghost : r.Kind == "friend" && !offline ? Social.StatusColor(r.Status) : Theme.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

                if (chat)
                {
                    using (Font f = Theme.F(400, 11f))
                        TextRenderer.DrawText(g, r.Right ?? "", f, new Rectangle(w - 62, y + 7, 56, 14), Theme.Dim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                    Social.Badge(g, r.Unread, w - 18, y + 31);
                }

                if (r.Kind == "friend")
                    Social.Badge(g, r.Unread, w - 18, y + 22);

                // Buttons receives the same offset and width that HitBtn uses.
                foreach (KeyValuePair<string, Rectangle> kv in Buttons(r, r.Y - scroll, Width - 8))
                {
                    bool h = isHot && hotBtn == kv.Key;
                    RectangleF rf = new RectangleF(kv.Value.X + 0.5f, kv.Value.Y + 0.5f, kv.Value.Width - 1, kv.Value.Height - 1);

                    // Unblock is a labelled rounded pill, accept a filled circle with a check, and
                    // every other button a ringed circle with a cross.
                    if (kv.Key == "unblock")
                    {
                        using (GraphicsPath p = Theme.Round(rf, 8f))
                        {
                            using (var b = new SolidBrush(h ? Color.FromArgb(30, 41, 35) : Color.FromArgb(20, 31, 25))) g.FillPath(b, p);
                            using (var pen = new Pen(h ? Color.FromArgb(78, 90, 83) : Color.FromArgb(47, 57, 52))) g.DrawPath(pen, p);
                        }
                        using (Font f = Theme.F(600, 12f))
                            TextRenderer.DrawText(g, "Bỏ chặn", f, kv.Value, h ? Theme.Fg : Theme.Ghost, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    else if (kv.Key == "accept")
                    {
                        using (var b = new SolidBrush(h ? Color.FromArgb(125, 240, 171) : Theme.Accent)) g.FillEllipse(b, rf);
                        Theme.DrawGlyph(g, Glyph.Check, new RectangleF(rf.X + 6, rf.Y + 6, 13, 13), Theme.Ink, 2.4f);
                    }
                    else
                    {
                        using (var b = new SolidBrush(h ? Color.FromArgb(52, 30, 32) : Color.FromArgb(22, 34, 28))) g.FillEllipse(b, rf);
                        using (var pen = new Pen(h ? Color.FromArgb(214, 69, 69) : Color.FromArgb(52, 64, 57))) g.DrawEllipse(pen, rf);
                        Theme.DrawGlyph(g, Glyph.Close, new RectangleF(rf.X + 7, rf.Y + 7, 11, 11), h ? Color.FromArgb(255, 140, 130) : Theme.Muted, 2f);
                    }
                }
            }
        }

        // The thumb stays highlighted during a drag even when the pointer leaves the strip.
        Social.Scrollbar(g, this, scroll, total, barHot || dragY >= 0);

        if (flash != null)
        {
            // The banner is drawn last, over the bottom 38 px of rows.
            RectangleF fr = new RectangleF(8.5f, Height - 38.5f, w - 8, 30);
            using (GraphicsPath p = Theme.Round(fr, 8f))
            {
                using (var b = new SolidBrush(flashErr ? Color.FromArgb(46, 22, 24) : Color.FromArgb(16, 40, 26))) g.FillPath(b, p);
                using (var pen = new Pen(flashErr ? Color.FromArgb(150, 52, 54) : Color.FromArgb(34, 123, 70))) g.DrawPath(pen, p);
            }
            using (Font f = Theme.F(400, 12f))
                TextRenderer.DrawText(g, flash, f, Rectangle.Round(new RectangleF(fr.X + 10, fr.Y, fr.Width - 20, fr.Height)), flashErr ? Color.FromArgb(255, 150, 140) : Theme.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // ---- hit testing and input ----------------------------------------------

    private Row HitRow(int y)
    {
        // Converts a control Y into content space, then scans the rows in order; pointer positions
        // in gaps or past the last row return null.
        int yy = y + scroll;
        foreach (Row r in rows) if (yy >= r.Y && yy < r.Y + r.H) return r;
        return null;
    }

    private string HitBtn(Row r, Point p)
    {
        if (r == null) return null;
        foreach (KeyValuePair<string, Rectangle> kv in Buttons(r, r.Y - scroll, Width - 8))
            if (kv.Value.Contains(p)) return kv.Key;
        return null;
    }

    // The 10px strip down the right edge belongs to the scrollbar, so a click
    // there must never read as dismissing whatever row happens to be under it.
    private bool OnBar(Point p)
    {
        // The strip is only live while the content is taller than the control, so with nothing to
        // scroll the full width reaches rows.
        return total > Height && p.X >= Width - 10;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // While dragging, the pointer moves the scroll and hover tracking is paused.
        if (dragY >= 0)
        {
            // Thumb length is proportional to the visible fraction, never under 28 px: Height 300
            // and total 900 give a 100 px thumb.
            int thumb = Math.Max(EmptyH, Height * Height / Math.Max(1, total));
            // Maps thumb travel to content travel: with those numbers a 20 px drag scrolls 20 *
            // 600 / 200 = 60 px; the Max(1, ...) guards avoid dividing by zero.
            ScrollTo(dragScroll + (e.Y - dragY) * Math.Max(0, total - Height) / Math.Max(1, Height - thumb));
            return;
        }

        bool bar = OnBar(e.Location);
        Row r = bar ? null : HitRow(e.Y);
        string b = HitBtn(r, e.Location);

        // Repaints only when the hovered row, button or scrollbar state changed, not on every
        // mouse move.
        if (r != hot || b != hotBtn || bar != barHot)
        {
            hot = r;
            hotBtn = b;
            barHot = bar;
            Invalidate();
        }

        // The hand cursor marks anything a left click acts on: buttons, headings, and rows that
        // raise Open.
        Cursor = b != null || (r != null && (r.Kind == "head" || r.Kind == "conv" || r.Kind == "req" || r.Kind == "friend")) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hot != null || barHot)
        {
            hot = null;
            hotBtn = null;
            barHot = false;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A drag starts only from a left press on the strip; the current scroll is saved so each
        // move applies the total distance from the press point.
        if (e.Button == MouseButtons.Left && OnBar(e.Location))
        {
            dragY = e.Y;
            dragScroll = scroll;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (dragY >= 0)
        {
            dragY = -1;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Clicks on the scrollbar strip never reach a row, even when a row lies under it, and nor
        // does the release that ends a thumb drag (the click comes before OnMouseUp).
        if (dragY >= 0 || OnBar(e.Location)) return;

        Row r = HitRow(e.Y);
        // Note and empty rows are inert for both buttons.
        if (r == null || r.Kind == "note" || r.Kind == "empty") return;

        if (e.Button == MouseButtons.Right)
        {
            // Right clicks on any named row, buttons rows included, raise Menu with the name and
            // the screen position for placing a menu.
            if (r.Kind != "head" && Menu != null) Menu(r.Name, PointToScreen(e.Location));
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        if (r.Kind == "head")
        {
            // Remove returns false when the section was open, so the Add collapses it; one click
            // toggles either way.
            if (!Collapsed.Remove(r.Sec)) Collapsed.Add(r.Sec);
            Rebuild();
            return;
        }

        // A button click raises Act with the button key and the row name and does not also open
        // the row.
        string b = HitBtn(r, e.Location);
        if (b != null)
        {
            if (Act != null) Act(b, r.Name);
            return;
        }

        if ((r.Kind == "conv" || r.Kind == "req" || r.Kind == "friend") && Open != null) Open(r.Name);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Moves 66 px per 120-unit wheel notch; a positive delta (wheel away) scrolls toward the
        // top.
        ScrollTo(scroll - e.Delta * 66 / 120);
    }
}
