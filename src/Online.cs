using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// ネットの土台。パーティー・聞こえた言葉・ライセンス・更新の通信はここを通す。
/// 行き先は DQXAPP_SERVER があればそちら（試しや手元の動作確認用）。
/// </summary>
static class Online
{
    public static string BaseUrl
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("DQXAPP_SERVER");
            string b = string.IsNullOrEmpty(env) ? "https://service.example/" : env;
            return b.EndsWith("/") ? b : b + "/";
        }
    }

    /// <summary>部屋の WebSocket の行き先（http → ws, https → wss）</summary>
    public static string PartyRoomUrl(string code, string token)
    {
        string b = BaseUrl;
        b = b.StartsWith("https:") ? "wss:" + b.Substring(6) : b.StartsWith("http:") ? "ws:" + b.Substring(5) : b;
        return b + "api/party/" + Uri.EscapeDataString(code) + "?token=" + Uri.EscapeDataString(token ?? "");
    }

    /// <summary>部屋を作る。null は成功（code と token が入る）、それ以外は見せる文</summary>
    public static string PartyCreate(string tool, string strength, out string code, out string token)
    {
        code = ""; token = "";
        try
        {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "tool", tool }, { "strength", strength } });
            int status;
            byte[] body = PostJson(BaseUrl + "api/party", json, 4096, out status);
            if (status != 200) return "部屋を作れませんでした（" + status + "）";
            var d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
            object c, t;
            if (d == null || !d.TryGetValue("code", out c) || !d.TryGetValue("token", out t)) return "部屋を作れませんでした（答えが読めません）";
            code = Convert.ToString(c); token = Convert.ToString(t);
            return null;
        }
        catch { return "部屋を作れませんでした（ネットにつながっていないかもしれません）"; }
    }

    /// <summary>この端末から聞こえた言葉を送ってよいか。聞けなければ false</summary>
    public static bool HeardMine()
    {
        try
        {
            var d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Get(BaseUrl + "api/heard/mine", 4096, "application/json"))) as Dictionary<string, object>;
            object on;
            return d != null && d.TryGetValue("on", out on) && on is bool && (bool)on;
        }
        catch { return false; }
    }

    /// <summary>聞こえた言葉をまとめて送る。送れなくても何もしない</summary>
    public static void HeardPost(string json)
    {
        try { int status; PostJson(BaseUrl + "api/heard", json, 4096, out status); } catch { }
    }

    /// <summary>GET。maxBytes を超える答えは読まずに例外にする</summary>
    public static byte[] Get(string url, int maxBytes, string accept)
    {
        var req = WebRequest.Create(url);
        req.Timeout = 15000;
        var http = req as HttpWebRequest;
        if (http != null) http.Accept = accept;
        using (var res = req.GetResponse()) return Read(res, maxBytes);
    }

    /// <summary>JSON を POST する。4xx・5xx の答えも本文と状態を返す</summary>
    public static byte[] PostJson(string url, string json, int maxBytes, out int status)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.Timeout = 15000;
        req.ContentType = "application/json; charset=utf-8";
        req.Accept = "application/json";
        byte[] data = Encoding.UTF8.GetBytes(json);
        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response is HttpWebResponse) { res = (HttpWebResponse)e.Response; }
        using (res)
        {
            status = (int)res.StatusCode;
            return Read(res, maxBytes);
        }
    }

    static byte[] Read(WebResponse res, int maxBytes)
    {
        if (res.ContentLength > maxBytes) throw new InvalidDataException("too large");
        using (var s = res.GetResponseStream())
        using (var ms = new MemoryStream())
        {
            var buf = new byte[8192];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > maxBytes) throw new InvalidDataException("too large");
            }
            return ms.ToArray();
        }
    }
}
