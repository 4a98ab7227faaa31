using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;

// STAND-IN for the social server (/social/...): presence from heartbeats, friends and requests, block,
// chat with read marks, message requests from strangers, search, reports, and a long-poll event feed.
// Every answer is read off the in-memory accounts and messages under Program.Lock.

class Msg
{
    public long Id, At;
    public string From, To, Text, ClientId;
    public bool Read, Request;
    public Dictionary<string, object> Json()
    {
        return Program.Obj("id", Id, "at", At, "from", From, "to", To, "text", Text, "read", Read, "request", Request);
    }
}

class Ev { public long Id; public string Kind; public object Data; }

static class SocialApi
{
    const int Cap = 200, Keep = 500;
    static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();   // token -> tên
    static readonly List<Msg> msgs = new List<Msg>();
    static long lastMsg, lastEv;

    static Reply R(Dictionary<string, object> d) { return new Reply { Json = d }; }
    static Reply No(string why) { return R(Program.Fail(why)); }

    public static Reply Handle(string sub, NameValueCollection q, Dictionary<string, object> b, string auth)
    {
        lock (Program.Lock)
        {
            Account a;
            if (sub == "login")
            {
                a = Accounts.Check(b);
                if (a == null) return new Reply { Status = 401, Json = Program.Fail("Sai tên đăng nhập hoặc mật khẩu.") };
                string t = Program.Hex(16);
                tokens[t] = a.Name;
                Program.Say("social login " + a.Name);
                return R(Program.Ok("token", t, "name", a.Name));
            }
            string tk = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "", me;
            if (!tokens.TryGetValue(tk, out me) || (a = Accounts.Find(me)) == null)
                return new Reply { Status = 401, Json = Program.Fail("Phiên đăng nhập đã hết hạn.") };
            Account p = Accounts.Find(Program.S(b, "name"));
            switch (sub)
            {
                case "logout":
                    tokens.Remove(tk);
                    SetStatus(a, "offline");
                    Program.Say("social logout " + me);
                    return R(Program.Ok());
                case "heartbeat":
                    string st = Program.S(b, "status");
                    if (st != "ingame" && st != "app") st = "online";
                    a.Game = Program.S(b, "game");
                    SetStatus(a, st);
                    return R(Program.Ok("status", st));
                case "state": return R(State(a));
                case "events": return R(Events(a, q));
                case "messages": return R(q["with"] != null ? Page(a, q) : Send(a, b));
                case "read":
                    p = Accounts.Find(Program.S(b, "with"));
                    if (p == null) return No("Không tìm thấy tài khoản này.");
                    long upto = Program.L(b, "upto"), max = 0;
                    foreach (Msg m in Visible(a, p.Name))
                        if (m.From == p.Name && (upto <= 0 || m.Id <= upto)) { m.Read = true; max = m.Id; }
                    if (max > 0) Push(p, "read", Program.Obj("by", me, "upto", max));
                    return R(Program.Ok("upto", max));
                case "search":
                    string qq = (q["q"] ?? "").Trim().ToLowerInvariant();
                    return R(Program.Ok("results", Accounts.All.Keys.Where(n => n != me && n.Contains(qq))
                        .OrderBy(n => n != qq).ThenBy(n => n, StringComparer.Ordinal).Take(20)
                        .Select(n => Program.Obj("name", n, "relation", Relation(a, n))).ToList()));
                case "telegram":
                    if (a.TgJoin > 0 && --a.TgJoin == 0) a.TgInGroup = true;
                    return R(Tg(a, Program.Ok()));
                case "telegram/invite":
                    // Telegram là dịch vụ đăng nhập bên ngoài: đây chỉ là bản đứng thay, link không dẫn tới nhóm thật
                    if (a.TgInGroup) return R(Program.Fail("Bạn đã ở trong nhóm Telegram. Bấm Liên kết ở trên để nối tài khoản.", "joined", true));
                    a.TgJoin = 2;   // người dùng vào nhóm một lúc sau khi mở link: lần hỏi trạng thái thứ hai thấy đã vào
                    Program.Say("telegram invite " + me);
                    return R(Program.Ok("link", "https://t.me/+" + Program.Hex(8), "expires_at", Program.Now() + 86400));
                case "telegram/link":
                    if (a.TgLinked) return R(Tg(a, Program.Ok()));
                    a.TgLinked = true;   // bản đứng thay: coi như người dùng đã bấm Start với bot
                    Program.Say("telegram link " + me);
                    return R(Program.Ok("link", "https://t.me/o3_stand_in_bot?start=" + Program.Hex(8)));
            }
            // các thao tác {name}
            if (p == null) return No("Không tìm thấy tài khoản này.");
            if (p == a) return No("Không thể làm việc này với chính mình.");
            string n2 = p.Name;
            switch (sub)
            {
                case "request/send":
                    if (a.Friends.Contains(n2)) return No("Hai bạn đã là bạn bè.");
                    if (a.Blocked.Contains(n2) || p.Blocked.Contains(me)) return No("Không gửi được lời mời cho người này.");
                    if (a.Outgoing.Contains(n2)) return No("Bạn đã gửi lời mời cho người này rồi.");
                    if (a.Incoming.Contains(n2)) return Befriend(a, p) ?? R(Program.Ok("friends", true));
                    if (a.Friends.Count >= Cap) return No("Danh sách bạn bè của bạn đã đủ " + Cap + " người.");
                    a.Outgoing.Add(n2); p.Incoming.Add(me);
                    Push(p, "request", Program.Obj("from", me));
                    Push(a, "friends", null);
                    Program.Say("friend request " + me + " -> " + n2);
                    return R(Program.Ok("friends", false));
                case "request/accept":
                    if (!a.Incoming.Contains(n2)) return No("Không có lời mời kết bạn từ người này.");
                    return Befriend(a, p) ?? R(Program.Ok());
                case "request/decline":
                    if (!a.Incoming.Remove(n2)) return No("Không có lời mời kết bạn từ người này.");
                    p.Outgoing.Remove(me);
                    return Changed(sub, a, p);
                case "request/cancel":
                    if (!a.Outgoing.Remove(n2)) return No("Bạn chưa gửi lời mời cho người này.");
                    p.Incoming.Remove(me);
                    return Changed(sub, a, p);
                case "friend/remove":
                    if (!a.Friends.Remove(n2)) return No("Người này không có trong danh sách bạn.");
                    p.Friends.Remove(me);
                    return Changed(sub, a, p);
                case "block":
                    if (!a.Blocked.Add(n2)) return No("Bạn đã chặn người này rồi.");
                    a.Friends.Remove(n2); p.Friends.Remove(me);
                    a.Incoming.Remove(n2); a.Outgoing.Remove(n2); p.Incoming.Remove(me); p.Outgoing.Remove(me);
                    return Changed(sub, a, p);
                case "unblock":
                    if (!a.Blocked.Remove(n2)) return No("Bạn chưa chặn người này.");
                    return Changed(sub, a, null);
                case "conversation/ignore":
                case "conversation/delete":
                    List<Msg> vis = Visible(a, n2);
                    if (sub == "conversation/ignore" && !(IsRequest(a, n2) && vis.Any(m => m.From == n2)))
                        return No("Không có tin nhắn chờ từ người này.");
                    if (vis.Count == 0) return No("Không có cuộc trò chuyện với người này.");
                    foreach (Msg m in vis) if (m.From == n2) m.Read = true;
                    a.Cleared[n2] = vis[vis.Count - 1].Id;   // ẩn tới tin cuối; tin mới của người lạ lại vào tin chờ
                    return Changed(sub, a, null);
                case "report":
                    Program.Say("report " + me + " -> " + n2 + ": " + Program.S(b, "reason"));
                    return R(Program.Ok());
            }
            return new Reply { Status = 404, Json = Program.Fail("Không tìm thấy social/" + sub) };
        }
    }

    static Reply Befriend(Account a, Account p)
    {
        if (a.Friends.Count >= Cap) return No("Danh sách bạn bè của bạn đã đủ " + Cap + " người.");
        if (p.Friends.Count >= Cap) return No("Danh sách bạn bè của " + p.Name + " đã đủ " + Cap + " người.");
        a.Incoming.Remove(p.Name); a.Outgoing.Remove(p.Name); p.Incoming.Remove(a.Name); p.Outgoing.Remove(a.Name);
        a.Friends.Add(p.Name); p.Friends.Add(a.Name);
        Changed("friends", a, p);
        return null;
    }

    static Reply Changed(string what, Account a, Account p)
    {
        Program.Say(what + " " + a.Name + (p != null ? " " + p.Name : ""));
        Push(a, "friends", null);
        if (p != null) Push(p, "friends", null);
        return R(Program.Ok());
    }

    static void Push(Account to, string kind, object data)
    {
        to.Events.Add(new Ev { Id = ++lastEv, Kind = kind, Data = data });
        if (to.Events.Count > Keep) { to.Dropped = to.Events[0].Id; to.Events.RemoveAt(0); }
        Monitor.PulseAll(Program.Lock);
    }

    static void SetStatus(Account a, string st)
    {
        if (a.Status == st) return;
        a.Status = st;
        foreach (string f in a.Friends) Push(Accounts.Find(f), "presence", Program.Obj("name", a.Name, "status", st));
    }

    static string Relation(Account a, string n)
    {
        return a.Friends.Contains(n) ? "friend" : a.Incoming.Contains(n) ? "incoming" : a.Outgoing.Contains(n) ? "outgoing"
            : a.Blocked.Contains(n) ? "blocked" : "other";
    }

    // tin giữa a và peer mà a còn thấy (sau lần xóa/bỏ qua), cũ trước
    static List<Msg> Visible(Account a, string peer)
    {
        long cut;
        a.Cleared.TryGetValue(peer, out cut);
        return msgs.Where(m => m.Id > cut && ((m.From == a.Name && m.To == peer) || (m.From == peer && m.To == a.Name))).ToList();
    }

    // tin của peer gửi a là tin chờ: không phải bạn và a chưa từng trả lời
    static bool IsRequest(Account a, string peer)
    {
        return !a.Friends.Contains(peer) && !Visible(a, peer).Any(m => m.From == a.Name);
    }

    static string StatusOf(Account a, string peer)
    {
        return a.Friends.Contains(peer) ? Accounts.Find(peer).Status : "";
    }

    static Dictionary<string, object> State(Account a)
    {
        string me = a.Name;
        List<object> conv = new List<object>(), reqs = new List<object>();
        IEnumerable<string> peers = msgs.Where(m => m.From == me || m.To == me).Select(m => m.From == me ? m.To : m.From).Distinct();
        foreach (List<Msg> vis in peers.Select(n => Visible(a, n)).Where(v => v.Count > 0).OrderByDescending(v => v[v.Count - 1].Id))
        {
            Msg last = vis[vis.Count - 1];
            string n = last.From == me ? last.To : last.From;
            bool fr = a.Friends.Contains(n);
            (fr || vis.Any(m => m.From == me) ? conv : reqs).Add(Program.Obj("name", n, "status", StatusOf(a, n),
                "unread", vis.Count(m => m.From == n && !m.Read), "friend", fr,
                "last", Program.Obj("id", last.Id, "at", last.At, "text", last.Text, "from", last.From)));
        }
        Func<IEnumerable<string>, List<object>> names = s => s.OrderBy(x => x, StringComparer.Ordinal).Select(x => (object)Program.Obj("name", x)).ToList();
        return Program.Ok("name", me, "friend_cap", Cap, "cursor", Latest(a),
            "friends", a.Friends.OrderBy(x => x, StringComparer.Ordinal).Select(f => Program.Obj("name", f, "status", StatusOf(a, f),
                "unread", Visible(a, f).Count(m => m.From == f && !m.Read))).ToList(),
            "conversations", conv, "message_requests", reqs,
            "incoming", names(a.Incoming), "outgoing", names(a.Outgoing), "blocked", names(a.Blocked));
    }

    static long Latest(Account a) { return a.Events.Count > 0 ? a.Events[a.Events.Count - 1].Id : a.Dropped; }

    // long poll: chờ trên Program.Lock tới khi có sự kiện mới hơn since hoặc hết timeout giây
    static Dictionary<string, object> Events(Account a, NameValueCollection q)
    {
        long since, t;
        if (!long.TryParse(q["since"], out since)) since = -1;
        if (!long.TryParse(q["timeout"], out t)) t = 25;
        DateTime end = DateTime.UtcNow.AddSeconds(Math.Max(0, Math.Min(60, t)));
        while (true)
        {
            if (since > lastEv || since < a.Dropped)   // mốc cũ hơn những gì còn giữ (hoặc của lần chạy trước)
                return Program.Ok("cursor", Latest(a), "reset", true, "events", new List<object>());
            List<Ev> list = a.Events.Where(e => e.Id > since).ToList();
            int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
            if (list.Count > 0 || left <= 0)
                return Program.Ok("cursor", list.Count > 0 ? list[list.Count - 1].Id : since, "reset", false,
                    "events", list.Select(e => e.Data == null ? Program.Obj("id", e.Id, "kind", e.Kind)
                        : Program.Obj("id", e.Id, "kind", e.Kind, "data", e.Data)).ToList());
            Monitor.Wait(Program.Lock, left);
        }
    }

    static Dictionary<string, object> Page(Account a, NameValueCollection q)
    {
        Account p = Accounts.Find(q["with"]);
        if (p == null || p == a) return Program.Fail("Không tìm thấy tài khoản này.");
        long before;
        int limit;
        if (!long.TryParse(q["before"], out before) || before <= 0) before = long.MaxValue;
        if (!int.TryParse(q["limit"], out limit)) limit = 50;
        limit = Math.Max(1, Math.Min(200, limit));
        List<Msg> vis = Visible(a, p.Name).Where(m => m.Id < before).ToList();
        List<Msg> page = vis.Skip(Math.Max(0, vis.Count - limit)).ToList();
        return Program.Ok("messages", page.Select(m => m.Json()).ToList(), "more", vis.Count > page.Count,
            "request", IsRequest(a, p.Name) && Visible(a, p.Name).Any(m => m.From == p.Name));
    }

    static Dictionary<string, object> Send(Account a, Dictionary<string, object> b)
    {
        Account p = Accounts.Find(Program.S(b, "to"));
        if (p == null || p == a) return Program.Fail("Không tìm thấy tài khoản này.");
        string cid = Program.S(b, "client_id"), text = Program.S(b, "text");
        Msg old = cid == "" ? null : msgs.FirstOrDefault(m => m.From == a.Name && m.ClientId == cid);
        if (old != null) return Program.Ok("message", old.Json());   // gửi lại cùng client_id: không nhân đôi
        if (a.Blocked.Contains(p.Name) || p.Blocked.Contains(a.Name)) return Program.Fail("Không gửi được tin nhắn cho người này.");
        if (text.Trim() == "") return Program.Fail("Tin nhắn trống.");
        if (text.Length > 500) return Program.Fail("Tin nhắn dài quá 500 ký tự.");
        Msg n = new Msg { Id = ++lastMsg, At = Program.Now(), From = a.Name, To = p.Name, Text = text, ClientId = cid,
            Request = IsRequest(p, a.Name) };
        msgs.Add(n);
        Push(a, "message", n.Json());
        Push(p, "message", n.Json());
        Program.Say("message " + a.Name + " -> " + p.Name + " #" + n.Id + (n.Request ? " (request)" : ""));
        return Program.Ok("message", n.Json());
    }

    static Dictionary<string, object> Tg(Account a, Dictionary<string, object> d)
    {
        d["linked"] = a.TgLinked;
        // Once linked, the game account name is reported as both the Telegram username and display
        // name, and no Telegram account is read; the real service would give the user's own
        // Telegram handle and name.
        d["username"] = a.TgLinked ? a.Name : "";
        d["name"] = a.TgLinked ? a.Name : "";
        d["in_group"] = a.TgInGroup;
        return d;
    }
}
