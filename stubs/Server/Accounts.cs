using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

// STAND-IN for the launcher server's accounts (/launcher/...): register with a code, login, password and
// email changes, install reports. Codes are printed ("code for NAME: 123456"), never mailed.

class Account
{
    public string Name, Password, Email = "";
    public bool Verified;
    // xã hội (SocialApi)
    public string Status = "offline", Game = "";
    public readonly HashSet<string> Friends = new HashSet<string>(), Incoming = new HashSet<string>(),
        Outgoing = new HashSet<string>(), Blocked = new HashSet<string>();
    public readonly Dictionary<string, long> Cleared = new Dictionary<string, long>();   // peer -> tin đã ẩn tới id
    public readonly List<Ev> Events = new List<Ev>();
    public long Dropped;   // id lớn nhất của sự kiện đã bỏ khỏi Events
    public bool TgLinked, TgInGroup;
    public int TgJoin;   // số lần hỏi trạng thái còn lại tới lúc vào nhóm sau khi mở link mời
}

static class Accounts
{
    public static readonly Dictionary<string, Account> All = new Dictionary<string, Account>();
    static readonly Dictionary<string, string> codes = new Dictionary<string, string>();   // "kind|name|email" -> mã
    const string BadLogin = "Sai tên đăng nhập hoặc mật khẩu.";
    const string BadCode = "Mã xác thực không đúng.";
    const string ShortPw = "Mật khẩu cần ít nhất 6 ký tự.";

    public static Account Add(string name, string pw, string email, bool verified)
    {
        Account a = new Account { Name = name.Trim().ToLowerInvariant(), Password = pw, Email = email ?? "" };
        a.Verified = a.Email != "" && verified;
        All[a.Name] = a;
        return a;
    }

    public static Account Find(string name)
    {
        Account a;
        return All.TryGetValue((name ?? "").Trim().ToLowerInvariant(), out a) ? a : null;
    }

    public static Account Check(Dictionary<string, object> b)
    {
        Account a = Find(Program.S(b, "username"));
        return a != null && a.Password == Program.S(b, "password") ? a : null;
    }

    static bool IsEmail(string e) { return Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"); }

    static Dictionary<string, object> SendCode(string key, string name, string email)
    {
        string c = Program.Code();
        codes[key] = c;
        Program.Say("code for " + name + ": " + c);
        return Program.Ok("sent_to", email);
    }

    static bool CodeOk(string key, Dictionary<string, object> b)
    {
        string c;
        return codes.TryGetValue(key, out c) && c == Program.S(b, "code").Trim();
    }

    static int[] Ver(string v)
    {
        return (v ?? "").Trim().TrimStart('v', 'V').Split('.').Select(p =>
        { int n; int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out n); return n; }).ToArray();
    }

    // "v1.10.0" > "v1.9.5"
    static int Compare(string a, string b)
    {
        int[] x = Ver(a), y = Ver(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    // null = no such call (404)
    public static Dictionary<string, object> Handle(string sub, Dictionary<string, object> b, bool e11)
    {
        lock (Program.Lock)
        {
            string name = Program.S(b, "username").Trim().ToLowerInvariant();
            string email = Program.S(b, "email").Trim();
            Account a;
            switch (sub)
            {
                case "status": return Program.Ok("players", All.Count);
                case "login":
                    if (Program.MinLauncher != null && Compare(Program.S(b, "launcher"), Program.MinLauncher) < 0)
                        return Program.Fail("Phiên bản launcher đã cũ, hãy cập nhật launcher mới.", "update", true);
                    if ((a = Check(b)) == null) return Program.Fail(BadLogin);
                    if (e11 && !Program.Admins.Contains(a.Name))
                    {
                        Program.Say("login11 refused " + a.Name);
                        return Program.Fail("Engine11 chưa mở cho tài khoản này.");
                    }
                    Program.Say((e11 ? "login11 " : "login ") + a.Name + " launcher " + Program.S(b, "launcher") + " game " + Program.S(b, "game"));
                    Dictionary<string, object> d = Program.Ok("token", Program.Hex(16), "ikey", Program.Hex(8), "email_addr", a.Email);
                    if (a.Email != "") d["email"] = a.Verified;
                    return d;
            }
            if (e11) return null;   // cổng Engine11 chỉ có status và login
            switch (sub)
            {
                case "register/code":
                case "register":
                    if (!Regex.IsMatch(name, "^[a-z0-9_.-]{3,20}$"))
                        return Program.Fail("Tên đăng nhập dài 3–20 ký tự, chỉ gồm chữ a-z, số và dấu _ . -");
                    if (All.ContainsKey(name)) return Program.Fail("Tên đăng nhập này đã có người dùng.");
                    if (!IsEmail(email)) return Program.Fail("Email không hợp lệ.");
                    string key = "reg|" + name + "|" + email.ToLowerInvariant();
                    if (sub == "register/code") return SendCode(key, name, email);
                    if (!CodeOk(key, b)) return Program.Fail(BadCode);
                    if (Program.S(b, "password").Length < 6) return Program.Fail(ShortPw);
                    codes.Remove(key);
                    Add(name, Program.S(b, "password"), email, true);
                    Program.Say("register " + name + " " + email);
                    return Program.Ok();
                case "password/code":
                case "password":
                    if ((a = Check(b)) == null) return Program.Fail(BadLogin);
                    if (a.Email == "") return Program.Fail("Tài khoản chưa có email nên không gửi được mã.");
                    if (sub == "password/code") return SendCode("pw|" + a.Name, a.Name, a.Email);
                    if (!CodeOk("pw|" + a.Name, b)) return Program.Fail(BadCode);
                    if (Program.S(b, "newpassword").Length < 6) return Program.Fail(ShortPw);
                    codes.Remove("pw|" + a.Name);
                    a.Password = Program.S(b, "newpassword");
                    Program.Say("password changed " + a.Name);
                    return Program.Ok();
                case "email/code":
                case "email/verify":
                    if ((a = Check(b)) == null) return Program.Fail(BadLogin);
                    if (!IsEmail(email)) return Program.Fail("Email không hợp lệ.");
                    key = "em|" + a.Name + "|" + email.ToLowerInvariant();
                    if (sub == "email/code") return SendCode(key, a.Name, email);
                    if (!CodeOk(key, b)) return Program.Fail(BadCode);
                    codes.Remove(key);
                    a.Email = email;
                    a.Verified = true;
                    Program.Say("email verified " + a.Name + " " + email);
                    return Program.Ok();
                case "install":
                    Program.Say("install " + Program.S(b, "account").Trim().ToLowerInvariant() + " " + Program.S(b, "kind") + " "
                        + Program.S(b, "event") + " " + Program.S(b, "got") + "/" + Program.S(b, "total") + " " + Program.S(b, "error"));
                    return Program.Ok();
            }
            return null;
        }
    }
}
