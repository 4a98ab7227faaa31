using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

// STAND-IN for the launcher server, the social server and the home site, which can't be reached here.
// One console program: an HttpListener on 127.0.0.1 speaking the calls the launcher makes (src/), from in-memory state
// (accounts, codes, friends, messages, events). Nothing is mailed: codes are printed on the output.
//   --port N: /launcher/ (accounts), /social/ (friends, chat), /files/ (news, update.json, patches, game files)
//   --port11 M: the Engine11 server (/launcher/status, /launcher/login for --admins only, /files/ = --game11)

/// <summary>One answer: a JSON object, or bytes / a file (served with Range support).</summary>
class Reply
{
    public int Status = 200;
    public Dictionary<string, object> Json;
    public byte[] Bytes;
    public string File, Type = "application/octet-stream";
}

static class Program
{
    public static readonly object Lock = new object();   // một khóa cho mọi trạng thái
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
    public static int Port, Port11;
    public static readonly HashSet<string> Admins = new HashSet<string>();
    public static string MinLauncher;

    const string Usage = "usage: Server.exe --port N [--port11 M] [--admins a,b] [--user name:pw[:email[:unverified]]]...\n"
        + "  [--min-launcher V] [--launcher VERSION:FILE] [--patch ID:TITLE:DIR]... [--game DIR] [--game11 DIR]\n"
        + "  [--make-game N] [--news FILE]";

    static int Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        string game = null, game11 = null, news = null, launcher = null;
        int make = -1;
        List<string> patches = new List<string>(), users = new List<string>();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (v == null) throw new ArgumentException("missing value after " + args[i]);
                switch (args[i++])
                {
                    case "--port": Port = int.Parse(v); break;
                    case "--port11": Port11 = int.Parse(v); break;
                    case "--admins": foreach (string a in v.Split(',')) if (a.Trim() != "") Admins.Add(a.Trim().ToLowerInvariant()); break;
                    case "--user": users.Add(v); break;
                    case "--min-launcher": MinLauncher = v; break;
                    case "--launcher": launcher = v; break;
                    case "--patch": patches.Add(v); break;
                    case "--game": game = v; break;
                    case "--game11": game11 = v; break;
                    case "--make-game": make = int.Parse(v); break;
                    case "--news": news = v; break;
                    default: throw new ArgumentException("unknown argument " + args[i - 1]);
                }
            }
            if (Port <= 0) throw new ArgumentException("--port is required");
            foreach (string u in users)
            {
                string[] p = u.Split(':');
                if (p.Length < 2) throw new ArgumentException("--user wants name:pw[:email]");
                Accounts.Add(p[0], p[1], p.Length > 2 ? p[2] : "", p.Length < 4 || p[3] != "unverified");
            }
            Files.Setup(game, game11, make, news, launcher, patches);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IOException)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        if (Port11 > 0) l.Prefixes.Add("http://127.0.0.1:" + Port11 + "/");
        l.Start();
        if (Port11 > 0) Say("engine11 on http://127.0.0.1:" + Port11 + "/ (admins: " + string.Join(",", Admins) + ")");
        Say("listening on http://127.0.0.1:" + Port + "/");
        while (true)
        {
            HttpListenerContext ctx = l.GetContext();
            new Thread(() => Serve(ctx)) { IsBackground = true }.Start();   // long poll giữ luồng riêng
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        try
        {
            Reply r;
            try { r = Route(ctx.Request); }
            catch (Exception ex)
            {
                Say("error " + ctx.Request.RawUrl + ": " + ex.Message);
                r = new Reply { Status = 500, Json = Fail("Lỗi máy chủ: " + ex.Message) };
            }
            Write(ctx, r);
        }
        catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }   // client đã đóng kết nối
    }

    static Reply Route(HttpListenerRequest req)
    {
        bool e11 = Port11 > 0 && req.LocalEndPoint.Port == Port11;
        string path = req.RawUrl;
        int q = path.IndexOf('?');
        if (q >= 0) path = path.Substring(0, q);
        Dictionary<string, object> body = new Dictionary<string, object>();
        if (req.HttpMethod == "POST")
        {
            string s;
            using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8)) s = sr.ReadToEnd();
            try { body = Json.Deserialize<Dictionary<string, object>>(s) ?? body; } catch (Exception) { }
        }
        if (path.StartsWith("/launcher/"))
        {
            Dictionary<string, object> d = Accounts.Handle(path.Substring(10), body, e11);
            if (d != null) return new Reply { Json = d };
        }
        else if (!e11 && path.StartsWith("/social/"))
            return SocialApi.Handle(path.Substring(8), req.QueryString, body, req.Headers["Authorization"]);
        else if (path.StartsWith("/files/"))
        {
            string sub = Uri.UnescapeDataString(path.Substring(7));
            Reply r = e11 ? (Files.Game11 != null ? Files.Game11.Get(sub) : null) : Files.Home(sub);
            if (r != null) return r;
        }
        return new Reply { Status = 404, Json = Fail("Không tìm thấy " + path) };
    }

    // JSON as it is; bytes and files honour "Range: bytes=N-" (and N-M) with 206 + Content-Range
    static void Write(HttpListenerContext ctx, Reply r)
    {
        HttpListenerResponse res = ctx.Response;
        if (r.Json != null) { r.Bytes = Encoding.UTF8.GetBytes(Json.Serialize(r.Json)); r.Type = "application/json; charset=utf-8"; }
        res.StatusCode = r.Status;
        res.ContentType = r.Type;
        long total = r.File != null ? new FileInfo(r.File).Length : r.Bytes.Length, from = 0, to = total - 1;
        string range = r.Json == null ? ctx.Request.Headers["Range"] : null;
        if (r.Json == null) res.AddHeader("Accept-Ranges", "bytes");
        Match m = range != null ? Regex.Match(range.Trim(), @"^bytes=(\d+)-(\d*)$") : Match.Empty;
        if (m.Success)
        {
            from = long.Parse(m.Groups[1].Value);
            if (m.Groups[2].Value != "") to = Math.Min(to, long.Parse(m.Groups[2].Value));
            if (from > to)
            {
                res.StatusCode = 416;
                res.AddHeader("Content-Range", "bytes */" + total);
                res.ContentLength64 = 0;
                res.Close();
                return;
            }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + total);
        }
        long len = Math.Max(0, to - from + 1);
        res.ContentLength64 = len;
        if (ctx.Request.HttpMethod != "HEAD" && len > 0)
        {
            if (r.File == null) res.OutputStream.Write(r.Bytes, (int)from, (int)len);
            else using (FileStream fs = new FileStream(r.File, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Seek(from, SeekOrigin.Begin);
                byte[] buf = new byte[65536];
                while (len > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, len));
                    if (n <= 0) break;
                    res.OutputStream.Write(buf, 0, n);
                    len -= n;
                }
            }
        }
        res.Close();
    }

    /* ---------- helpers ---------- */

    public static void Say(string text) { Console.WriteLine(text); }

    public static Dictionary<string, object> Ok(params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object> { { "result", true } };
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    public static Dictionary<string, object> Fail(string reason, params object[] kv)
    {
        Dictionary<string, object> d = Ok(kv);
        d["result"] = false;
        d["reason"] = reason;
        return d;
    }

    public static string S(Dictionary<string, object> d, string k)
    { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

    public static long L(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
        try { return Convert.ToInt64(v); } catch (Exception) { return 0; }
    }

    public static string Hex(int bytes)
    {
        byte[] b = new byte[bytes];
        rng.GetBytes(b);
        return string.Concat(b.Select(x => x.ToString("x2")));
    }

    public static string Code()
    {
        byte[] b = new byte[4];
        rng.GetBytes(b);
        return (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6");
    }

    public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

    public static Dictionary<string, object> Obj(params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }
}
