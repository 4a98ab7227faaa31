using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

// Cập nhật launcher và bản vá game theo update.json:
// { "launcher": { "version", "url" }, "patches": [ { "id", "title", "size", "url" } ] }
// Bản vá đã cài ghi trong thư mục game (Record), mỗi dòng một id.
internal class Updater
{
    public const string Current = "v1.9.5";
    const string BaseVersion = "v1.0.0";       // bản game khi chưa ghi bản vá nào
    const string Record = "o3patches.txt";

    public bool AutoLauncher = true;
    public string NewLauncher;
    public readonly List<Dictionary<string, object>> All = new List<Dictionary<string, object>>();
    public List<Dictionary<string, object>> Pending = new List<Dictionary<string, object>>();

    readonly string dir, gameDir, manifestUrl;
    readonly Action<string, string> progress;

    public Updater(string dir, string gameDir, string manifestUrl, Action<string, string> progress)
    {
        this.dir = dir; this.gameDir = gameDir; this.manifestUrl = manifestUrl; this.progress = progress;
    }

    public static string Id(Dictionary<string, object> p) { return Api.Str(p, "id"); }
    public static string Title(Dictionary<string, object> p) { return Api.Str(p, "title"); }

    public static long Size(Dictionary<string, object> p) { return J.L(p, "size"); }

    // true = launcher mới đã vào chỗ và đã chạy: chương trình phải thoát
    public bool Run()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string json;
        using (WebClient wc = new WebClient())
        {
            wc.Encoding = Encoding.UTF8;
            json = wc.DownloadString(manifestUrl + (manifestUrl.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
        }
        Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        All.Clear();
        All.AddRange(J.A(d, "patches"));
        List<string> have = Installed(gameDir);
        Pending = gameDir == null ? new List<Dictionary<string, object>>() : All.Where(p => !have.Contains(Id(p))).ToList();

        Dictionary<string, object> l = J.D(d, "launcher");
        string ver = Api.Str(l, "version");
        if (ver == "" || Compare(ver, Current) <= 0) return false;
        NewLauncher = ver;
        if (!AutoLauncher) return false;

        // exe đang chạy không ghi đè được nhưng đổi tên được: dời sang .old rồi đặt bản mới vào
        string exe = Assembly.GetEntryAssembly().Location;
        string tmp = exe + ".new", old = exe + ".old";
        Download(Resolve(Api.Str(l, "url")), tmp, (got, len) =>
        {
            long pct = len > 0 ? got * 100 / len : 0;
            Say("Đang tải launcher mới… " + pct + "%", "Đang cập nhật… " + pct + "%");
        });
        if (File.Exists(old)) File.Delete(old);
        File.Move(exe, old);
        File.Move(tmp, exe);
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir });
        return true;
    }

    // Tải và bung từng bản vá theo thứ tự; bản nào xong thì ghi lại ngay
    public void InstallPending()
    {
        long total = Math.Max(1, Pending.Sum(p => Size(p))), before = 0;
        foreach (Dictionary<string, object> p in Pending.ToList())
        {
            string id = Id(p), tmp = Path.Combine(gameDir, "o3patch.zip.part");
            try
            {
                long b = before;
                Download(Resolve(Api.Str(p, "url")), tmp, (got, len) =>
                {
                    if (len <= 0) len = Size(p);
                    long pct = Math.Min(100, (b + got) * 100 / total);
                    Say("Bản vá " + id + ": " + Mb(got) + " / " + Mb(len) + " MB", "Đang cập nhật… " + pct + "%");
                });
                using (ZipArchive z = new ZipArchive(File.OpenRead(tmp), ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry e in z.Entries)
                    {
                        string[] parts = e.FullName.Split('/', '\\').Where(s => s != "").ToArray();
                        if (parts.Length == 0) continue;
                        string path = Path.Combine(gameDir, Path.Combine(parts));
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (Stream s = e.Open())
                        using (FileStream f = File.Create(path))
                            s.CopyTo(f);
                    }
            }
            catch (Exception ex) { throw new Exception("bản vá " + id + ": " + ex.Message, ex); }
            finally { try { File.Delete(tmp); } catch (Exception) { } }
            MarkInstalled(gameDir, new[] { id });
            Pending.Remove(p);
            before += Size(p);
        }
    }

    public static string GameVersion(string gameDir)
    {
        List<string> have = Installed(gameDir);
        return have.Count > 0 ? have[have.Count - 1] : BaseVersion;
    }

    public static void MarkInstalled(string gameDir, IEnumerable<string> ids)
    {
        List<string> have = Installed(gameDir);
        foreach (string id in ids)
            if (id != "" && !have.Contains(id)) have.Add(id);
        File.WriteAllLines(Path.Combine(gameDir, Record), have);
    }

    static List<string> Installed(string gameDir)
    {
        string f = gameDir == null ? null : Path.Combine(gameDir, Record);
        if (f == null || !File.Exists(f)) return new List<string>();
        return File.ReadAllLines(f).Select(s => s.Trim()).Where(s => s != "").Distinct().ToList();
    }

    // so theo số: "v1.10.0" > "v1.9.5"
    static int Compare(string a, string b)
    {
        int[] x = Parts(a), y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int u = i < x.Length ? x[i] : 0, v = i < y.Length ? y[i] : 0;
            if (u != v) return u.CompareTo(v);
        }
        return 0;
    }

    static int[] Parts(string v)
    {
        return v.Trim().TrimStart('v', 'V').Split('.').Select(s => { int n; int.TryParse(s, out n); return n; }).ToArray();
    }

    string Resolve(string url) { return new Uri(new Uri(manifestUrl), url).AbsoluteUri; }

    void Say(string text, string button) { if (progress != null) progress(text, button); }

    static string Mb(long b) { return (b / 1048576.0).ToString("0.#"); }

    // tải về file, báo tiến độ (đã tải, tổng) khoảng 4 lần mỗi giây
    static void Download(string url, string file, Action<long, long> step)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
        using (WebResponse resp = r.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (FileStream f = File.Create(file))
        {
            long len = resp.ContentLength, got = 0;
            byte[] buf = new byte[81920];
            DateTime next = DateTime.MinValue;
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                f.Write(buf, 0, n); got += n;
                if (DateTime.UtcNow >= next) { next = DateTime.UtcNow.AddMilliseconds(250); step(got, len); }
            }
            step(got, len);
        }
    }
}
