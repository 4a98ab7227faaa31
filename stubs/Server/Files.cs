using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

// STAND-IN for the home site's files (/files/): news.json, update.json (launcher version and patches from
// the arguments, patches zipped from folders at start), and a game folder served as manifest.json,
// packs.json (zips of 500 files, only from 1000 files on) and the files themselves.

/// <summary>One game folder: manifest and packs built at start from the real files.</summary>
class GameFiles
{
    readonly string dir;
    readonly byte[] manifest, packsJson;
    readonly List<string> packs = new List<string>();   // đường dẫn zip trên đĩa

    public GameFiles(string folder, string temp)
    {
        dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        List<string> rel = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).Where(Served)
            .OrderBy(r => r, StringComparer.Ordinal).ToList();
        manifest = Utf8(Program.Obj("files", rel.Select(r => (object)Program.Obj("path", r,
            "size", new FileInfo(Full(r)).Length, "md5", Files.Md5(Full(r)))).ToList()));
        if (rel.Count < 1000) return;
        List<object> list = new List<object>();
        Directory.CreateDirectory(temp);
        for (int i = 0; i * 500 < rel.Count; i++)
        {
            List<string> part = rel.Skip(i * 500).Take(500).ToList();
            string zip = Path.Combine(temp, i + ".zip");
            Files.Zip(zip, part.Select(r => new KeyValuePair<string, string>(r, Full(r))));
            packs.Add(zip);
            list.Add(Program.Obj("url", "packs/" + i + ".zip", "size", new FileInfo(zip).Length, "files", part));
        }
        packsJson = Utf8(Program.Obj("packs", list));
    }

    public int Count { get { return packs.Count; } }

    // file launcher tự ghi (nhật ký, cấu hình, bản ngôn ngữ đang dùng) và file tạm không phải file game
    static bool Served(string r)
    {
        string n = r.Substring(r.LastIndexOf('/') + 1).ToLowerInvariant();
        return n != "fifazf.log" && n != "graphics.ini" && n != "o3patches.txt" && !n.EndsWith(".part")
            && n != "languagestring_tha.json";
    }

    string Full(string rel) { return Path.Combine(new[] { dir }.Concat(rel.Split('/')).ToArray()); }

    static byte[] Utf8(object o) { return Encoding.UTF8.GetBytes(Program.Json.Serialize(o)); }

    public Reply Get(string path)
    {
        const string json = "application/json; charset=utf-8";
        if (path == "manifest.json") return new Reply { Bytes = manifest, Type = json };
        if (path == "packs.json") return packsJson != null ? new Reply { Bytes = packsJson, Type = json } : null;
        for (int i = 0; i < packs.Count; i++)
            if (path == "packs/" + i + ".zip") return new Reply { File = packs[i], Type = "application/zip" };
        string[] parts = path.Split('/');
        if (parts.Any(p => p == "" || p == "." || p == ".." || p.Contains('\\') || p.Contains(':'))) return null;
        string f = Full(path);
        return File.Exists(f) ? new Reply { File = f } : null;
    }
}

static class Files
{
    public static GameFiles Game, Game11;
    static string news, launcherVer, launcherFile;
    static readonly List<string[]> patches = new List<string[]>();   // id, title, zip

    public static void Setup(string game, string game11, int make, string newsFile, string launcher, List<string> patchArgs)
    {
        string temp = Path.Combine(Path.GetTempPath(), "o3-stand-in-" + Program.Port);
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);
        if (make >= 0 && game != null) MakeGame(game, make, true);
        if (make >= 0 && game11 != null) MakeGame(game11, Math.Min(make, 20), false);
        if (game != null) Program.Say("game files: " + Count(Game = new GameFiles(Folder(game), Path.Combine(temp, "packs"))));
        if (game11 != null) Program.Say("game11 files: " + Count(Game11 = new GameFiles(Folder(game11), Path.Combine(temp, "packs11"))));
        news = newsFile != null ? Existing(newsFile) : File.Exists("news.json") ? Path.GetFullPath("news.json") : null;
        if (launcher != null)
        {
            int c = launcher.IndexOf(':');
            if (c <= 0) throw new ArgumentException("--launcher wants VERSION:FILE");
            launcherVer = launcher.Substring(0, c);
            launcherFile = Existing(launcher.Substring(c + 1));
        }
        Directory.CreateDirectory(Path.Combine(temp, "patches"));
        foreach (string p in patchArgs)
        {
            string[] s = p.Split(new[] { ':' }, 3);
            if (s.Length < 3 || s[0] == "") throw new ArgumentException("--patch wants ID:TITLE:DIR");
            string dir = Path.GetFullPath(Folder(s[2])).TrimEnd(Path.DirectorySeparatorChar);
            string zip = Path.Combine(temp, "patches", s[0] + ".zip");
            Zip(zip, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new KeyValuePair<string, string>(f.Substring(dir.Length + 1).Replace('\\', '/'), f)));
            patches.Add(new[] { s[0], s[1], zip });
            Program.Say("patch " + s[0] + ": " + new FileInfo(zip).Length + " bytes");
        }
    }

    static string Count(GameFiles g) { return g.Count + " packs"; }

    static string Existing(string f)
    {
        if (!File.Exists(f)) throw new ArgumentException("no such file: " + f);
        return Path.GetFullPath(f);
    }

    static string Folder(string d)
    {
        if (!Directory.Exists(d)) throw new ArgumentException("no such folder: " + d);
        return d;
    }

    public static Reply Home(string sub)
    {
        if (sub.StartsWith("game/")) return Game != null ? Game.Get(sub.Substring(5)) : null;
        if (sub == "news.json")
            return news != null ? new Reply { File = news, Type = "application/json; charset=utf-8" }
                : new Reply { Json = Program.Obj("news", new object[0], "notices", new object[0]) };
        if (sub == "update.json")
        {
            Dictionary<string, object> d = Program.Obj("patches", patches.Select(p => (object)Program.Obj("id", p[0], "title", p[1],
                "size", new FileInfo(p[2]).Length, "url", "patches/" + Uri.EscapeDataString(p[0]) + ".zip")).ToList());
            if (launcherVer != null)
                d["launcher"] = Program.Obj("version", launcherVer, "url", "launcher/" + Uri.EscapeDataString(Path.GetFileName(launcherFile)));
            return new Reply { Json = d };
        }
        foreach (string[] p in patches)
            if (sub == "patches/" + p[0] + ".zip") return new Reply { File = p[2], Type = "application/zip" };
        if (launcherFile != null && sub == "launcher/" + Path.GetFileName(launcherFile)) return new Reply { File = launcherFile };
        return null;
    }

    public static string Md5(string file)
    {
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
        using (FileStream fs = File.OpenRead(file))
            return string.Concat(md5.ComputeHash(fs).Select(x => x.ToString("x2")));
    }

    // entries named with "/", whatever the system
    public static void Zip(string zip, IEnumerable<KeyValuePair<string, string>> entries)
    {
        if (File.Exists(zip)) File.Delete(zip);
        using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (KeyValuePair<string, string> e in entries) z.CreateEntryFromFile(e.Value, e.Key, CompressionLevel.Fastest);
    }

    // a game folder to serve: the game stand-in, the files the launcher reads, and n small data files
    static void MakeGame(string dir, int n, bool e14)
    {
        if (File.Exists(Path.Combine(dir, "fifazf.exe"))) return;
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fifazf.exe"), Path.Combine(dir, "fifazf.exe"));
        UTF8Encoding enc = new UTF8Encoding(false);
        if (e14)
        {
            string ext = Path.Combine(dir, "data", "ui", "external");
            Directory.CreateDirectory(ext);
            // bản tiếng Thái gốc: .orig.json được phục vụ (MainForm.ApplyLanguage đọc nó cho "th"), .json là bản đang dùng
            foreach (string f in new[] { "LANGUAGESTRING_THA.json", "LANGUAGESTRING_THA.orig.json" })
                File.WriteAllText(Path.Combine(ext, f), "{\"lang\":\"th\",\"PLAY\":\"เล่น\",\"EXIT\":\"ออก\"}\n", enc);
            File.WriteAllText(Path.Combine(ext, "LANGUAGESTRING_THA.vi.json"), "{\"lang\":\"vi\",\"PLAY\":\"Chơi\",\"EXIT\":\"Thoát\"}\n", enc);
            File.WriteAllText(Path.Combine(ext, "LANGUAGESTRING_THA.en.json"), "{\"lang\":\"en\",\"PLAY\":\"Play\",\"EXIT\":\"Exit\"}\n", enc);
            File.WriteAllText(Path.Combine(dir, "buttonDataXenon.ini"), "// gamepad aliases (stand-in)\r\n"
                + "AddAlias \"Controller (XBOX 360 For Windows)\"\r\nAddAlias \"Wireless Gamepad (stand-in)\"\r\n", enc);
        }
        string d = Path.Combine(dir, "data", "d");
        Directory.CreateDirectory(d);
        for (int i = 0; i < n; i++)
        {
            StringBuilder sb = new StringBuilder("stand-in data file " + i + "\n");
            uint h = (uint)i * 2654435761u + 1;
            for (int k = 0; k < 32; k++) { h = h * 1664525u + 1013904223u; sb.Append(h.ToString("x8")).Append(k % 8 == 7 ? "\n" : " "); }
            File.WriteAllText(Path.Combine(d, i.ToString("D5") + ".dat"), sb.ToString(), enc);
        }
        Program.Say("made " + (e14 ? "game" : "game11") + " folder " + dir + " with " + n + " data files");
    }
}
