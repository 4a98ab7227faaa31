using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Hai bản game: Engine14 (chính) và Engine11 (thử nghiệm). launcher.ini (server, server11, files) thay địa chỉ mặc định.
class Engine
{
    public static readonly Engine E14 = new Engine
    {
        Id = "14", Title = "Engine14", Is14 = true, NeedGb = 7, Folder = "O3Memories", IniKey = "game_dir",
        GameAddr = "launcher-server.example:8080", Api = "http://launcher-server.example:8080",
        Files = "https://launcher-home.example/files/game/", Region = "vn",
        GfxDefault = "[Display]\r\nFullscreen=1\r\nWidth=1280\r\nHeight=720\r\nQuality=3\r\n"
    };
    public static readonly Engine E11 = new Engine
    {
        Id = "11", Title = "Engine11", Is14 = false, NeedGb = 4, Folder = "O3Memories11", IniKey = "game_dir11",
        GameAddr = "launcher-server.example:8081", Api = "http://launcher-server.example:8081",
        Files = "http://launcher-server.example:8081/files/", Region = "vn",
        GfxDefault = "[Display]\r\nFullscreen=1\r\nWidth=1024\r\nHeight=768\r\nQuality=2\r\n"
    };

    public string Id, Title, Folder, IniKey, GameAddr, Api, Files, Region, GfxDefault;
    public bool Is14;
    public int NeedGb;
    public string GameDir;
    public List<GameSync.Item> Pending;
    public bool PendingDeep;
    public string PendingInstall;
    public string Said = "";
    public bool SaidErr;

    // cả hai bản đều có fifazf.exe; chỉ Engine14 có bộ ngôn ngữ LANGUAGESTRING_THA (xem MainForm.ApplyLanguage)
    public bool IsGame(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !File.Exists(Path.Combine(dir, "fifazf.exe"))) return false;
        return File.Exists(Path.Combine(dir, "data", "ui", "external", "LANGUAGESTRING_THA.json")) == Is14;
    }
}

// Báo tiến trình cài/cập nhật/sửa game về máy chủ launcher: gửi nền, tiến trình tối đa 5 giây một lần, không bao giờ ném lỗi
class InstallReport
{
    readonly string account, ikey, kind;
    readonly Queue<Dictionary<string, object>> queue = new Queue<Dictionary<string, object>>();
    bool sending;
    DateTime last = DateTime.MinValue;

    public InstallReport(string account, string ikey, string kind)
    {
        this.account = account; this.ikey = ikey; this.kind = kind;
    }

    public void Send(string evt, long got, long total, string err)
    {
        if (evt == "progress")
        {
            if ((DateTime.UtcNow - last).TotalSeconds < 5) return;
            last = DateTime.UtcNow;
        }
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            { "account", account }, { "ikey", ikey }, { "kind", kind }, { "event", evt },
            { "got", got }, { "total", total }, { "error", err ?? "" }
        };
        lock (queue)
        {
            queue.Enqueue(body);
            if (sending) return;
            sending = true;
        }
        System.Threading.ThreadPool.QueueUserWorkItem(delegate { Drain(); });
    }

    void Drain()
    {
        while (true)
        {
            Dictionary<string, object> body;
            lock (queue)
            {
                if (queue.Count == 0) { sending = false; return; }
                body = queue.Dequeue();
            }
            try { Api.Call("/launcher/install", body, null); }
            catch (Exception) { }
        }
    }
}

// graphics.ini của game: chế độ toàn màn hình/cửa sổ và kích thước
static class GraphicsIni
{
    public static Size ScreenSize() { return Screen.PrimaryScreen.Bounds.Size; }

    // null = đã ghi; khác null = lý do không ghi được
    public static string Apply(string path, bool fullscreen, Size size, string gfxDefault)
    {
        try
        {
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) return "graphics.ini chỉ đọc";
            List<string> lines = (File.Exists(path) ? File.ReadAllLines(path) : gfxDefault.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            Put(lines, "Fullscreen", fullscreen ? "1" : "0");
            Put(lines, "Width", size.Width.ToString());
            Put(lines, "Height", size.Height.ToString());
            File.WriteAllLines(path, lines);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    static void Put(List<string> lines, string key, string value)
    {
        int i = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) lines[i] = key + "=" + value; else lines.Add(key + "=" + value);
    }
}
