using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// File game theo manifest.json của máy chủ: kiểm tra, tải gói zip, tải từng file.
// File tải dở nằm ở "<file>.part" và tải tiếp bằng Range; dừng = ném OperationCanceledException.
internal static class GameSync
{
    public static string Base;

    public class Item { public string Path; public long Size; public string Md5; }
    public class Pack { public string Url; public long Size; public List<string> Files; }

    static string Root { get { return Base.EndsWith("/") ? Base : Base + "/"; } }

    public static List<Item> Manifest()
    {
        List<Item> list = new List<Item>();
        foreach (Dictionary<string, object> f in J.A(Json(Get("manifest.json")), "files"))
            list.Add(new Item { Path = J.S(f, "path"), Size = J.L(f, "size"), Md5 = J.S(f, "md5").ToLowerInvariant() });
        return list;
    }

    // quick: thiếu hoặc sai dung lượng; deep: thêm sai MD5
    public static List<Item> Missing(string dir, List<Item> manifest, bool deep, Action<int, int> progress, Func<bool> stop)
    {
        List<Item> todo = new List<Item>();
        int done = 0;
        DateTime next = DateTime.UtcNow.AddMilliseconds(250);
        foreach (Item it in manifest)
        {
            if (stop != null && stop()) throw Stopped();
            FileInfo f = new FileInfo(Local(dir, it.Path));
            if (!f.Exists || f.Length != it.Size || (deep && !string.IsNullOrEmpty(it.Md5) && Md5(f.FullName) != it.Md5))
                todo.Add(it);
            done++;
            if (progress != null && (done % 50 == 0 || done == manifest.Count || DateTime.UtcNow >= next))
            {
                next = DateTime.UtcNow.AddMilliseconds(250);
                progress(done, manifest.Count);
            }
        }
        return todo;
    }

    // null khi máy chủ không có gói (404)
    public static List<Pack> Packs()
    {
        string json;
        try { json = Get("packs.json"); }
        catch (WebException ex)
        {
            HttpWebResponse r = ex.Response as HttpWebResponse;
            if (r != null && r.StatusCode == HttpStatusCode.NotFound) return null;
            throw;
        }
        List<Pack> packs = new List<Pack>();
        foreach (Dictionary<string, object> p in J.A(Json(json), "packs"))
        {
            object o;
            List<string> files = p.TryGetValue("files", out o) && o is ArrayList ? ((ArrayList)o).OfType<string>().ToList() : new List<string>();
            packs.Add(new Pack { Url = J.S(p, "url"), Size = J.L(p, "size"), Files = files });
        }
        return packs;
    }

    // dùng gói khi ít nhất nửa số file trong gói đang thiếu; rest = phần gói không phủ
    public static void PlanPacks(List<Item> todo, List<Pack> packs, out List<Pack> use, out List<Item> rest)
    {
        HashSet<string> need = new HashSet<string>(todo.Select(i => i.Path));
        use = packs.Where(p => p.Files.Count > 0 && p.Files.Count(need.Contains) * 2 >= p.Files.Count).ToList();
        HashSet<string> covered = new HashSet<string>(use.SelectMany(p => p.Files));
        rest = todo.Where(i => !covered.Contains(i.Path)).ToList();
    }

    // tải và bung các gói; trả về những file trong todo vẫn còn thiếu
    public static List<Item> FetchPacks(string dir, List<Item> todo, List<Pack> use, Action<long, int, int> progress, Func<bool> stop)
    {
        HashSet<string> want = new HashSet<string>(todo.Select(i => i.Path));
        long before = 0;
        DateTime next = DateTime.MinValue;
        for (int k = 0; k < use.Count; k++)
        {
            Pack p = use[k];
            string url = new Uri(new Uri(Root), p.Url).AbsoluteUri;
            string file = Path.Combine(dir, "o3pack_" + Path.GetFileName(new Uri(url).LocalPath));
            long b = before;
            int idx = k + 1;
            FileInfo fi = new FileInfo(file);
            if (!fi.Exists || (p.Size > 0 && fi.Length != p.Size)) // gói đã tải đủ (bung dở lần trước) thì khỏi tải lại
                Download(url, file, p.Size > 0 ? p.Size : -1, null, got =>
                {
                    if (DateTime.UtcNow < next) return;
                    next = DateTime.UtcNow.AddMilliseconds(250);
                    progress(b + got, idx, use.Count);
                }, stop);
            using (ZipArchive z = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    string name = e.FullName.Replace('\\', '/');
                    if (!want.Contains(name)) continue;
                    string target = Local(dir, name), tmp = target + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream s = e.Open())
                    using (FileStream f = File.Create(tmp))
                        Copy(s, f, stop, null, 0);
                    Replace(tmp, target);
                }
            before += new FileInfo(file).Length;
            File.Delete(file);
            progress(before, idx, use.Count);
        }
        HashSet<string> covered = new HashSet<string>(use.SelectMany(p => p.Files));
        return todo.Where(i =>
        {
            if (!covered.Contains(i.Path)) return true;
            FileInfo f = new FileInfo(Local(dir, i.Path));
            return !f.Exists || f.Length != i.Size;
        }).ToList();
    }

    // tải từng file: progress(byte đã tải, số file xong)
    public static void Fetch(string dir, List<Item> items, Action<long, int> progress, Func<bool> stop)
    {
        long done = 0;
        int files = 0;
        DateTime next = DateTime.MinValue;
        foreach (Item it in items)
        {
            long b = done;
            string url = Root + string.Join("/", it.Path.Split('/').Select(Uri.EscapeDataString));
            Download(url, Local(dir, it.Path), it.Size, it.Md5, got =>
            {
                if (DateTime.UtcNow < next) return;
                next = DateTime.UtcNow.AddMilliseconds(250);
                progress(b + got, files);
            }, stop);
            done = b + it.Size;
            files++;
            progress(done, files);
        }
    }

    // ghi vào "<target>.part", tải tiếp bằng Range nếu đã có; đủ thì kiểm tra rồi đổi tên. size < 0 = không rõ
    static void Download(string url, string target, long size, string md5, Action<long> step, Func<bool> stop)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string part = target + ".part";
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (size >= 0 && have > size) { File.Delete(part); have = 0; }
        if (size < 0 || have < size)
        {
            if (stop != null && stop()) throw Stopped();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            if (have > 0) r.AddRange(have);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0; // máy chủ gửi lại từ đầu
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    step(have);
                    try { Copy(s, f, stop, step, have); }
                    catch (OperationCanceledException) { r.Abort(); throw; }
                }
            }
        }
        else if (!File.Exists(part)) File.Create(part).Dispose(); // file rỗng
        long len = new FileInfo(part).Length;
        if (size >= 0 && len < size) throw new Exception("tải thiếu " + target + " (" + len + "/" + size + " byte)"); // giữ .part để tải tiếp
        if ((size >= 0 && len != size) || (!string.IsNullOrEmpty(md5) && Md5(part) != md5.ToLowerInvariant()))
        {
            File.Delete(part);
            throw new Exception("file tải về bị lỗi: " + target);
        }
        Replace(part, target);
    }

    // chép luồng, kiểm tra stop trước mỗi lần đọc; step nhận tổng byte (tính từ got)
    static void Copy(Stream s, Stream f, Func<bool> stop, Action<long> step, long got)
    {
        byte[] buf = new byte[81920];
        while (true)
        {
            if (stop != null && stop()) throw Stopped();
            int n = s.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            f.Write(buf, 0, n);
            got += n;
            if (step != null) step(got);
        }
    }

    static void Replace(string tmp, string target)
    {
        if (File.Exists(target)) File.Delete(target);
        File.Move(tmp, target);
    }

    static Exception Stopped() { return new OperationCanceledException("Đã dừng."); }

    static string Local(string dir, string path)
    {
        return Path.Combine(dir, Path.Combine(path.Split('/', '\\').Where(s => s != "").ToArray()));
    }

    static string Md5(string file)
    {
        using (MD5 m = MD5.Create())
        using (FileStream f = File.OpenRead(file))
            return BitConverter.ToString(m.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    static string Get(string name)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (WebClient wc = new WebClient())
        {
            wc.Encoding = Encoding.UTF8;
            return wc.DownloadString(Root + name + "?t=" + DateTime.UtcNow.Ticks);
        }
    }

    static Dictionary<string, object> Json(string s) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(s); }
}
