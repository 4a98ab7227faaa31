using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

// launcher.ini: một dòng key=value; file thiếu hoặc không đọc được coi như rỗng
class Settings
{
    readonly string path;
    readonly Dictionary<string, string> values;
    readonly HashSet<string> changed = new HashSet<string>();

    public Settings(string path)
    {
        this.path = path;
        values = Read();
    }

    Dictionary<string, string> Read()
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }
        catch (Exception) { }
        return d;
    }

    public string Get(string key, string def)
    {
        string v;
        return values.TryGetValue(key, out v) ? v : def;
    }

    public void Set(string key, string value)
    {
        values[key] = value ?? "";
        changed.Add(key);
    }

    // ghi lại: giữ các key khác đang có trong file, chỉ thay key đã Set
    public void Save()
    {
        Dictionary<string, string> d = Read();
        foreach (string k in changed) d[k] = values[k];
        try { File.WriteAllLines(path, d.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false)); }
        catch (Exception) { }
    }
}

// Gọi API launcher: JSON vào, JSON ra
static class Api
{
    public static string Base = "http://" + Engine.E14.GameAddr;

    public static Dictionary<string, object> Call(string path, Dictionary<string, object> body, string baseUrl)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create((baseUrl ?? Base).TrimEnd('/') + path);
        r.Timeout = r.ReadWriteTimeout = 15000;
        r.Accept = "application/json";
        r.Method = body == null ? "GET" : "POST";
        JavaScriptSerializer json = new JavaScriptSerializer();
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            r.ContentType = "application/json";
            r.ContentLength = bytes.Length;
            using (Stream s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)r.GetResponse(); }
        catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; } // mã lỗi HTTP vẫn có JSON
        using (resp)
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
    }

    public static bool Ok(Dictionary<string, object> d) { return J.B(d, "result"); }

    public static string Str(Dictionary<string, object> d, string key) { return J.S(d, key); }
}
