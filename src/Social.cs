/*
 * Talks to a chat server over HTTPS using JSON bodies and a bearer token, and turns its replies
 * into plain lists used for drawing. SocialClient.Call builds each request and reads any HTTP
 * response, including error statuses, into a dictionary tagged with "_status". Login stores the
 * returned token and name, and every later call sends that token. A poll call is recorded in a
 * shared field so AbortPoll can cancel it. J reads typed values from deserialized dictionaries and
 * falls back to defaults instead of throwing, and SocialMsg and SocialData are built from those
 * reads. Social holds drawing and formatting helpers: status labels and colors, name-based tints,
 * avatar faces, unread badges, Unix-time formatting and a thin scrollbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

// CHAT NỘI BỘ — kết nối xuống social-server.
// HTTPS + token.
// Cuộc chờ tin mới (poll) có kết nối riêng và hủy được.

internal sealed class SocialClient
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public const string DefaultBase = "https://social.example/social/";
    public readonly string Base;
    public volatile string Token;
    public volatile string Name;
    volatile string password;
    volatile HttpWebRequest poll;          // cuộc chờ tin mới đang sống -> để hủy được

    public SocialClient(string baseUrl, string name, string pw)
    {
        // A null or empty base falls back to the default, and a trailing slash is added when
        // missing so Base + path joins cleanly.
        baseUrl = string.IsNullOrEmpty(baseUrl) ? DefaultBase : baseUrl.Trim();
        Base = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        // Stored trimmed and lowercased for login; a successful Login replaces it with the name
        // the server returns.
        Name = (name ?? "").Trim().ToLowerInvariant();
        password = pw ?? "";
    }

    public void SetPassword(string pw) { password = pw ?? ""; }

    // Có phản hồi HTTP thì luôn trả về Dictionary (kèm "_status").
    public Dictionary<string, object> Call(string method, string path,
        Dictionary<string, object> body = null, int timeoutMs = 15000, bool isPoll = false)
    {
        // This setting applies to the whole process, so every later web request in the process is
        // limited to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Base + path);
        r.Method = method;
        r.Timeout = timeoutMs;
        r.ReadWriteTimeout = timeoutMs;
        r.Accept = "application/json";
        r.UserAgent = "LanvaFen-Launcher/v1.9.5";
        // Bỏ Expect:100-continue, tắt Nagle và cho phép tới 8 kết nối cùng lúc.
        ServicePoint sp = r.ServicePoint;
        sp.Expect100Continue = false;
        sp.UseNagleAlgorithm = false;
        // The limit only ever goes up, so a higher limit set elsewhere is kept.
        if (sp.ConnectionLimit < 8) sp.ConnectionLimit = 8;
        // The token is read once, so each request sends one consistent value even if Token changes
        // during the call.
        string tk = Token;
        if (!string.IsNullOrEmpty(tk)) r.Headers[HttpRequestHeader.Authorization] = "Bearer " + tk;
        if (isPoll)
        {
            r.ConnectionGroupName = "o3-social-poll";     // tránh dùng chung kết nối với cuộc gọi thường
            // Recorded before the request is sent, so AbortPoll can cancel it during the upload as
            // well as while waiting for the response.
            poll = r;
        }
        try
        {
            // Only POST sends a body, and a null body is sent as an empty JSON object; other
            // methods send none.
            if (method == "POST")
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json.Serialize(body ?? new Dictionary<string, object>()));
                r.ContentType = "application/json";
                r.ContentLength = bytes.Length;
                using (var s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse resp;
            // Error statuses arrive as a WebException, and their attached response is read the
            // same way as a success. Only failures with no response at all, such as a timeout or
            // an abort, reach the caller as exceptions.
            try { resp = (HttpWebResponse)r.GetResponse(); }
            catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; }
            using (resp)
            using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                string s = sr.ReadToEnd();
                Dictionary<string, object> d = null;
                // Non-JSON bodies fail to parse and are replaced with result false and a reason
                // carrying the status, e.g. an HTML error page with status 502 yields a reason
                // ending in (502).
                try { d = Json.Deserialize<Dictionary<string, object>>(s); } catch (Exception) { }
                if (d == null)
                    d = new Dictionary<string, object> { { "result", false },
                        { "reason", "Máy chủ bạn bè chưa sẵn sàng (" + (int)resp.StatusCode + ")" } };
                // Overwrites any "_status" key the server itself sent.
                d["_status"] = (int)resp.StatusCode;
                return d;
            }
        }
        finally { if (isPoll) poll = null; }
    }

    // Đóng cuộc chờ đang treo.
    public void AbortPoll()
    {
        // Copied to a local variable so the finally block in Call clearing the field cannot leave
        // a null between the check and Abort.
        HttpWebRequest r = poll;
        if (r != null) { try { r.Abort(); } catch (Exception) { } }
    }

    public static int Status(Dictionary<string, object> r)
    {
        object v;
        // Returns 0 for a null dictionary or one without a status.
        return r != null && r.TryGetValue("_status", out v) ? Convert.ToInt32(v) : 0;
    }

    // Đăng nhập; thành công thì giữ token và tên.
    public Dictionary<string, object> Login()
    {
        var r = Call("POST", "login", new Dictionary<string, object> {
            { "username", Name }, { "password", password } });
        // A failed login leaves both the token and the name unchanged.
        if (Api.Ok(r))
        {
            Token = Api.Str(r, "token");
            Name = Api.Str(r, "name");
        }
        return r;
    }
}

internal static class J
{
    /// <summary>
    /// Each reader returns a default ("", 0, false, null or an empty list) for a null dictionary, a
    /// missing key or a null value.
    /// </summary>
    public static string S(Dictionary<string, object> d, string k)
    { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
    public static long L(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
        // Values that cannot be converted, such as the text "abc", also give 0.
        try { return Convert.ToInt64(v); } catch (Exception) { return 0; }
    }
    public static bool B(Dictionary<string, object> d, string k)
    { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
    public static Dictionary<string, object> D(Dictionary<string, object> d, string k)
    { object v; return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
    public static List<Dictionary<string, object>> A(Dictionary<string, object> d, string k)
    {
        object v;
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        // JSON arrays arrive as enumerables. Strings and dictionaries are also enumerable, so they
        // are excluded, and elements that are not dictionaries are dropped.
        if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable
            && !(v is string) && !(v is Dictionary<string, object>))
            foreach (object o in (System.Collections.IEnumerable)v)
            { Dictionary<string, object> m = o as Dictionary<string, object>; if (m != null) list.Add(m); }
        return list;
    }
}

internal sealed class SocialMsg
{
    public long Id, At;
    public string From = "", To = "", Text = "";
    public bool Read, Request;
    /// <summary>
    /// Missing fields take the J defaults: 0, "" or false.
    /// </summary>
    public static SocialMsg Parse(Dictionary<string, object> d)
    {
        return new SocialMsg { Id = J.L(d, "id"), At = J.L(d, "at"), From = J.S(d, "from"),
            To = J.S(d, "to"), Text = J.S(d, "text"), Read = J.B(d, "read"), Request = J.B(d, "request") };
    }
}

internal sealed class SocialPeer
{
    /// <summary>
    /// Parse overwrites Status with the server's value, so a missing status becomes "" rather than
    /// "offline".
    /// </summary>
    public string Name = "", Status = "offline", LastText = "", LastFrom = "";
    public long LastId, LastAt;
    public int Unread;
    public bool Friend;
}

// Dữ liệu chat đã giải xong, chỉ để giao diện VẼ (không tạo mạng, không thao tác UI).
internal sealed class SocialData
{
    public readonly List<SocialPeer> Friends = new List<SocialPeer>();   // đã là bạn
    public readonly List<SocialPeer> Recent = new List<SocialPeer>();    // đã có trò chuyện
    public readonly List<SocialPeer> Requests = new List<SocialPeer>();  // người lạ nhắn tới
    public readonly List<string> Incoming = new List<string>(), Outgoing = new List<string>();
    public readonly List<string> Blocked = new List<string>();
    public string Me = "";
    /// <summary>
    /// Kept at 200 unless the server sends a positive friend_cap.
    /// </summary>
    public int Cap = 200;

    /// <summary>
    /// Each lookup returns the first exact, case-sensitive name match, or null.
    /// </summary>
    public SocialPeer Friend(string n) { return Friends.FirstOrDefault(f => f.Name == n); }
    public SocialPeer Conv(string n) { return Recent.FirstOrDefault(c => c.Name == n); }
    public SocialPeer Req(string n) { return Requests.FirstOrDefault(c => c.Name == n); }
    /// <summary>
    /// Lists friends, then conversations, then requests, so one name can appear more than once.
    /// </summary>
    public IEnumerable<SocialPeer> All { get { return Friends.Concat(Recent).Concat(Requests); } }
    /// <summary>
    /// Non-friends get "", which StatusText shows as not yet friends.
    /// </summary>
    public string StatusOf(string n) { SocialPeer f = Friend(n); return f != null ? f.Status : ""; }

    public static SocialData Parse(Dictionary<string, object> st)
    {
        SocialData d = new SocialData { Me = J.S(st, "name") };
        long cap = J.L(st, "friend_cap");
        if (cap > 0) d.Cap = (int)cap;
        foreach (Dictionary<string, object> f in J.A(st, "friends"))
            d.Friends.Add(new SocialPeer { Name = J.S(f, "name"), Status = J.S(f, "status"),
                Unread = (int)J.L(f, "unread"), Friend = true });
        // One loop fills both lists, with k choosing the target. A conversation without "last"
        // gives a null dictionary, so its last-message fields read as 0 and "".
        foreach (string k in new string[] { "conversations", "message_requests" })
            foreach (Dictionary<string, object> c in J.A(st, k))
            {
                Dictionary<string, object> last = J.D(c, "last");
                (k == "conversations" ? d.Recent : d.Requests).Add(new SocialPeer {
                    Name = J.S(c, "name"), Status = J.S(c, "status"), Unread = (int)J.L(c, "unread"),
                    Friend = J.B(c, "friend"), LastId = J.L(last, "id"), LastAt = J.L(last, "at"),
                    LastText = J.S(last, "text"), LastFrom = J.S(last, "from") });
            }
        foreach (Dictionary<string, object> p in J.A(st, "incoming")) d.Incoming.Add(J.S(p, "name"));
        foreach (Dictionary<string, object> p in J.A(st, "outgoing")) d.Outgoing.Add(J.S(p, "name"));
        foreach (Dictionary<string, object> p in J.A(st, "blocked")) d.Blocked.Add(J.S(p, "name"));
        return d;
    }
}

internal static class Social
{
    // Trạng thái hiển thị.
    public static string StatusText(string s)
    {
        // Any status other than the four listed shows as offline.
        return s == "ingame" ? "Trong game" : s == "online" ? "Trực tuyến" : s == "app" ? "Trên app"
            : s == "" ? "Chưa là bạn bè" : "Ngoại tuyến";              // "" = chưa là bạn bè
    }
    public static System.Drawing.Color StatusColor(string s)
    {
        if (s == "ingame") return System.Drawing.Color.FromArgb(111, 181, 255);
        if (s == "online") return Theme.Accent;
        if (s == "app") return System.Drawing.Color.FromArgb(242, 196, 61);
        return System.Drawing.Color.FromArgb(96, 110, 101);
    }
    // Người đang trực tuyến xếp trước.
    public static int Rank(string s) { return s == "ingame" || s == "online" ? 0 : s == "app" ? 1 : 2; }

    static readonly System.Drawing.Color[] Tints = new System.Drawing.Color[] {
        System.Drawing.Color.FromArgb(22, 62, 38),  System.Drawing.Color.FromArgb(22, 48, 70),
        System.Drawing.Color.FromArgb(72, 48, 22),  System.Drawing.Color.FromArgb(56, 30, 66),
        System.Drawing.Color.FromArgb(20, 60, 60),  System.Drawing.Color.FromArgb(70, 30, 36) };
    public static System.Drawing.Color Tint(string name)
    {
        int h = 0;
        // A wrapping 31-multiplier string hash; clearing the sign bit keeps the index in 0..5.
        // Example: "a" (97) gives 97 % 6 = 1, the second tint, and a null or empty name gives the
        // first.
        foreach (char c in name ?? "") h = unchecked(h * 31 + c);
        return Tints[(h & 0x7fffffff) % Tints.Length];
    }

    // Mặt bạn bè: một VÒNG TRÒN có CHỮ CÁI ĐẦU của tên, kèm chấm tình trạng ở góc dưới.
    public static void Face(System.Drawing.Graphics g, System.Drawing.Rectangle r,
        string name, string status, System.Drawing.Color back)
    {
        // The caller's smoothing mode is saved here and restored at the end.
        var sm = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var b = new System.Drawing.SolidBrush(Tint(name))) g.FillEllipse(b, r);
        using (var f = Theme.F(700, r.Height * 0.46f))
        {
            // Shows the uppercased first character, or "?" for an empty name.
            string ch = string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpper();
            System.Windows.Forms.TextRenderer.DrawText(g, ch, f, r, System.Drawing.Color.FromArgb(225, 236, 228),
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.NoPrefix
                | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPadding);
        }
        if (!string.IsNullOrEmpty(status))
        {
            // The dot is 32% of the face width with a minimum of 9, e.g. 12.8 for a 40-pixel face.
            // It overhangs the bottom-right by 1.5 pixels and is ringed in the background color to
            // separate it from the face.
            float d = Math.Max(9, r.Width * 0.32f);
            System.Drawing.RectangleF dot = new System.Drawing.RectangleF(r.Right - d + 1.5f, r.Bottom - d + 1.5f, d, d);
            using (var b = new System.Drawing.SolidBrush(StatusColor(status))) g.FillEllipse(b, dot);
            using (var p = new System.Drawing.Pen(back, 2)) g.DrawEllipse(p, dot);
        }
        g.SmoothingMode = sm;
    }

    // Số tin chưa đọc nổi bật.
    public static void Badge(System.Drawing.Graphics g, int n, float cx, float cy)
    {
        if (n <= 0) return;
        // Nothing is drawn for zero or less, and counts above 99 show as 99+.
        string t = n > 99 ? "99+" : n.ToString();
        using (System.Drawing.Font f = Theme.F(700, 11))
        {
            int w = System.Windows.Forms.TextRenderer.MeasureText(t, f, System.Drawing.Size.Empty,
                System.Windows.Forms.TextFormatFlags.NoPadding).Width;
            // The pill is the text width plus 10, at least 18 wide, 18 high and centered on (cx,
            // cy); a radius of 9 makes its ends fully round. Example: text 20 pixels wide gives a
            // pill 30 wide.
            System.Drawing.RectangleF bd = new System.Drawing.RectangleF(cx - Math.Max(18, w + 10) / 2f, cy - 9,
                Math.Max(18, w + 10), 18);
            System.Drawing.Drawing2D.SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.Drawing2D.GraphicsPath gp = Theme.Round(bd, 9))
            using (var b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(232, 72, 72))) g.FillPath(b, gp);
            g.SmoothingMode = sm;
            System.Windows.Forms.TextRenderer.DrawText(g, t, f, System.Drawing.Rectangle.Round(bd),
                System.Drawing.Color.White, System.Windows.Forms.TextFormatFlags.HorizontalCenter
                | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.NoPadding);
        }
    }

    public static DateTime Local(long at)
    {
        // at counts seconds since the Unix epoch in UTC, and the result is in local time.
        DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(at);
        return utc.ToLocalTime();
    }
    /// <summary>
    /// Fractional seconds are truncated.
    /// </summary>
    public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    // Danh sách: cùng ngày thì giờ, hôm qua thì ghi "Hôm qua", còn lại ngày/tháng.
    public static string When(long at)
    {
        // A zero or negative time, as for a missing last message, shows nothing.
        if (at <= 0) return "";
        DateTime d = Local(at);
        DateTime today = DateTime.Now.Date;
        if (d.Date == today) return d.ToString("HH:mm");
        if (d.Date == today.AddDays(-1)) return "Hôm qua";
        return d.ToString("dd/MM");
    }
    // Một dòng gọn cho phần xem trước.
    public static string OneLine(string s) { return (s ?? "").Replace("\r", "").Replace("\n", " "); }

    // Thanh cuộn: chỉ vẽ mép bên phải, mờ, chỉ hiện khi có nội dung bị tràn.
    public static void Scrollbar(System.Drawing.Graphics g, System.Windows.Forms.Control c, int scroll, int total, bool hot)
    {
        // The thumb height is the visible share of the track, at least 28 pixels. Example: height
        // 300 and total 900 give h = 100, and the largest scroll of 600 gives y = 600 × 200 / 600
        // = 200, the bottom. The long cast keeps the product from overflowing.
        if (total <= c.Height) return;
        int h = Math.Max(28, c.Height * c.Height / total);
        int y = (int)((long)scroll * (c.Height - h) / Math.Max(1, total - c.Height));
        System.Drawing.Drawing2D.SmoothingMode sm = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // A 5-pixel-wide bar that ends 2 pixels from the right edge, inset 2 pixels top and
        // bottom; hot draws it brighter.
        using (System.Drawing.Drawing2D.GraphicsPath gp = Theme.Round(new System.Drawing.RectangleF(c.Width - 7, y + 2, 5, h - 4), 2.5f))
        using (var b = new System.Drawing.SolidBrush(hot ? System.Drawing.Color.FromArgb(92, 110, 99)
            : System.Drawing.Color.FromArgb(52, 66, 58))) g.FillPath(b, gp);
        g.SmoothingMode = sm;
    }
}
