// NÁHRADA serveru hry ELRORO (hra.example), který tu mít nejde: malý server na 127.0.0.1 jen pro běh
// a testy spouštěče. Umí jen to, co spouštěč volá: seznam, verzi a soubory světa ze složky SVET, novinky,
// přihlášení a relace účtů ze stubs/ucty.txt, mapu hráčů a statistiky. Port 3724 jen přijímá spojení.
// Použití: Server.exe SVET [PORT] [--nahrava]
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elroro
{
class Server
{
    static string svet;
    static bool nahrava;
    // Účty: jméno → [jméno, heslo, postavy…]; relace: token → jméno účtu a čas poslední obnovy
    static readonly Dictionary<string, string[]> ucty = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, KeyValuePair<string, DateTime>> relace = new Dictionary<string, KeyValuePair<string, DateTime>>();
    static readonly TimeSpan ZIVOT_RELACE = TimeSpan.FromMinutes(10);

    static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("Použití: Server.exe SVET [PORT] [--nahrava]"); Environment.Exit(2); }
        svet = System.IO.Path.GetFullPath(args[0]).TrimEnd('/', '\\');
        nahrava = args.Contains("--nahrava");
        string port = args.Skip(1).FirstOrDefault(a => a != "--nahrava") ?? "8080";
        foreach (string r in System.IO.File.ReadAllLines(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ucty.txt")))
        {
            string[] p = r.Split('\t');
            if (!r.StartsWith("#") && p.Length >= 3) ucty[p[0]] = new[] { p[0], p[1] }.Concat(p[2].Split(',')).ToArray();
        }
        try
        {
            var tcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 3724);
            tcp.Start();
            new System.Threading.Thread(() => { while (true) tcp.AcceptTcpClient().Close(); }) { IsBackground = true }.Start();
        }
        catch (System.Net.Sockets.SocketException) { Console.WriteLine("Port 3724 je obsazený – server se bude jevit jako offline."); }
        var http = new System.Net.HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("Náhradní server ELRORO běží na http://127.0.0.1:" + port + "/, svět " + svet + (nahrava ? " (nahrává se)" : ""));
        while (true)
        {
            var c = http.GetContext();
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Obsluz(c));
        }
    }

    static void Obsluz(System.Net.HttpListenerContext c)
    {
        string cesta = c.Request.Url.AbsolutePath;
        try
        {
            if (cesta == "/klient/soubory.txt") Odpovez(c, 200, string.Join("\n", Seznam()), "text/plain");
            else if (cesta == "/klient/verze.txt")
            {
                string[] seznam = Seznam();
                string verze = Hash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", seznam))).Substring(0, 12);
                long celkem = seznam.Sum(r => long.Parse(r.Split('\t')[2]));
                Odpovez(c, 200, verze + "\n" + (nahrava ? "neuplna\n" + celkem + "\nnahrava" : "kompletni\n" + celkem), "text/plain");
            }
            else if (cesta.StartsWith("/klient/ELRORO-WOW/")) PosliSoubor(c, Uri.UnescapeDataString(cesta.Substring("/klient/ELRORO-WOW/".Length)));
            else if (cesta == "/klient/novinky.json")
                Odpovez(c, 200, System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "novinky.json")), "application/json");
            else if (cesta == "/elroro2/portal/api/spoustec.php" && c.Request.HttpMethod == "POST") Spoustec(c);
            else if (cesta == "/elroro2/portal/api/mapa.php")
                Odpovez(c, 200, Json(new Dictionary<string, object> { { "hraci", Hraci().Select(j => new Dictionary<string, object> { { "jmeno", j } }).ToArray() } }), "application/json");
            else if (cesta == "/elroro2/portal/api/klient_stats.php")
                Odpovez(c, 200, "-- ELRORO statistiky (náhradní server), " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\nELRORO_STATS = {\n    ucty = " + ucty.Count
                    + ",\n    online = " + Hraci().Length + ",\n    soubory = " + System.IO.Directory.GetFiles(svet, "*", System.IO.SearchOption.AllDirectories).Length + ",\n}\n", "text/plain");
            else Odpovez(c, 404, "Nenalezeno.", "text/plain");
        }
        catch (Exception e)
        {
            try { Odpovez(c, 500, e.Message, "text/plain"); } catch { }
        }
    }

    // Řádek: cesta, url, velikost a sha256 oddělené tabulátorem
    static string[] Seznam()
    {
        return System.IO.Directory.GetFiles(svet, "*", System.IO.SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(f =>
        {
            string cesta = f.Substring(svet.Length + 1).Replace('\\', '/');
            return cesta + "\t" + string.Join("/", cesta.Split('/').Select(Uri.EscapeDataString)) + "\t" + new System.IO.FileInfo(f).Length + "\t" + Hash(System.IO.File.ReadAllBytes(f));
        }).ToArray();
    }

    static string Hash(byte[] data)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // Soubor světa; Range: bytes=N- vrací 206 a zbytek od N
    static void PosliSoubor(System.Net.HttpListenerContext c, string cesta)
    {
        string f = System.IO.Path.Combine(svet, cesta);
        if (!System.IO.File.Exists(f)) { Odpovez(c, 404, "Nenalezeno.", "text/plain"); return; }
        byte[] data = System.IO.File.ReadAllBytes(f);
        long od = 0;
        var m = System.Text.RegularExpressions.Regex.Match(c.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
        if (m.Success && long.Parse(m.Groups[1].Value) < data.Length)
        {
            od = long.Parse(m.Groups[1].Value);
            c.Response.StatusCode = 206;
            c.Response.AddHeader("Content-Range", "bytes " + od + "-" + (data.Length - 1) + "/" + data.Length);
        }
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength64 = data.Length - od;
        c.Response.OutputStream.Write(data, (int)od, (int)(data.Length - od));
        c.Response.Close();
    }

    static void Spoustec(System.Net.HttpListenerContext c)
    {
        Dictionary<string, object> d;
        using (var cteni = new System.IO.StreamReader(c.Request.InputStream, System.Text.Encoding.UTF8))
            d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(cteni.ReadToEnd());
        lock (relace)
        {
            string[] ucet;
            if (d.ContainsKey("jmeno"))
            {
                if (!ucty.TryGetValue((d["jmeno"] as string ?? "").Trim(), out ucet) || ucet[1] != d["heslo"] as string)
                { Odpovez(c, 401, Json(new Dictionary<string, object> { { "zprava", "Jméno nebo heslo nesedí." } }), "application/json"); return; }
                // Nové přihlášení ruší starou relaci účtu
                foreach (string t in relace.Where(r => r.Value.Key == ucet[0]).Select(r => r.Key).ToList()) relace.Remove(t);
                string token = Guid.NewGuid().ToString("N");
                relace[token] = new KeyValuePair<string, DateTime>(ucet[0], DateTime.UtcNow);
                Odpovez(c, 200, Json(new Dictionary<string, object> { { "token", token }, { "jmeno", ucet[0].ToUpperInvariant() },
                    { "postavy", ucet.Skip(2).Select(p => new Dictionary<string, object> { { "jmeno", p } }).ToArray() } }), "application/json");
                return;
            }
            KeyValuePair<string, DateTime> r0;
            string tok = d.ContainsKey("token") ? d["token"] as string ?? "" : "";
            if (relace.TryGetValue(tok, out r0) && DateTime.UtcNow - r0.Value < ZIVOT_RELACE)
            {
                relace[tok] = new KeyValuePair<string, DateTime>(r0.Key, DateTime.UtcNow);
                Odpovez(c, 200, Json(new Dictionary<string, object> { { "jmeno", r0.Key.ToUpperInvariant() } }), "application/json");
            }
            else Odpovez(c, 401, Json(new Dictionary<string, object> { { "zprava", "Relace vypršela." } }), "application/json");
        }
    }

    // Účty s živou relací
    static string[] Hraci()
    {
        lock (relace) return relace.Values.Where(r => DateTime.UtcNow - r.Value < ZIVOT_RELACE).Select(r => r.Key.ToUpperInvariant()).Distinct().ToArray();
    }

    static string Json(object o) { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(o); }

    static void Odpovez(System.Net.HttpListenerContext c, int kod, string text, string typ)
    {
        byte[] b = System.Text.Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = kod;
        c.Response.ContentType = typ + "; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }
}
}
