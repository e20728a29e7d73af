/*
 * Shared test setup. The static constructor copies the world from stubs/svet to a temp folder,
 * starts the stub server on a free port and points ELRORO_SERVER at it. Each test instance clears
 * the launcher's registry keys and data folder and gets its own game folder, which Dispose deletes
 * after closing every window the test opened. Otevri runs an Okno on its own STA thread with a
 * message loop, and the small helpers at the end reach its controls by Name through Invoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Elroro
{
// Všechny testy jdou po sobě (jeden registr, port 3724) a po posledním skončí i náhradní server
[CollectionDefinition("spoustec")]
public class Spolecne : ICollectionFixture<Spolecne>, IDisposable
{
    /// <summary>
    /// Runs once, after the last test of the collection, and kills the shared server.
    /// </summary>
    public void Dispose() { Pomoc.Ukonci(); }
}

// Společné pro testy: náhradní server nad kopií světa, čistý registr a okno spouštěče ve vlastním vlákně
public class Pomoc : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder is the repository root, which holds stubs.
    /// </summary>
    public static readonly string Koren = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static readonly string Svet = Path.Combine(Path.GetTempPath(), "ixdemex-svet");
    public static readonly string Adresa;
    static System.Diagnostics.Process server;
    /// <summary>
    /// A unique folder for each test instance, so tests never reuse an install.
    /// </summary>
    protected readonly string Slozka = Path.Combine(Path.GetTempPath(), "ixdemex-hra-" + Guid.NewGuid().ToString("N"));
    readonly List<Okno> okna = new List<Okno>();

    static Pomoc()
    {
        // Always starts from a fresh copy, so files that tests add to the world do not carry over.
        if (Directory.Exists(Svet)) Directory.Delete(Svet, true);
        foreach (string f in Directory.GetFiles(Path.Combine(Koren, "stubs", "svet"), "*", SearchOption.AllDirectories))
        {
            string cil = Svet + f.Substring(Path.Combine(Koren, "stubs", "svet").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(cil));
            File.Copy(f, cil);
        }
        Adresa = "http://127.0.0.1:" + VolnyPort();
        server = SpustServer(Svet, Adresa, "");
        // Processes started later by the tests inherit this variable too.
        Environment.SetEnvironmentVariable("ELRORO_SERVER", Adresa);
    }

    public static void Ukonci() { server.Kill(); }

    public Pomoc()
    {
        // false means a missing key is not an error.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\ELRORO", false);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ELRORO", false);
        if (Directory.Exists(Program.DataDir)) Directory.Delete(Program.DataDir, true);
    }

    public void Dispose()
    {
        foreach (Okno o in okna) Zavri(o);
        try { Directory.Delete(Slozka, true); } catch { }
    }

    protected static int VolnyPort()
    {
        // Port 0 lets the system choose a free port; the listener is stopped so the server can
        // bind to it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static System.Diagnostics.Process SpustServer(string svet, string adresa, string priznak)
    {
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Koren, "stubs", "Server", "bin", "Debug", "net48", "Server.exe"),
            "\"" + svet + "\" " + new Uri(adresa).Port + " " + priznak) { UseShellExecute = false, RedirectStandardOutput = true });
        // Polls the version file until the server answers, so callers never see a half-started
        // server.
        Cekej(() => { try { Stahni(adresa + "/klient/verze.txt"); return true; } catch { return false; } }, "náhradní server");
        return p;
    }

    // Náhradní server jen pro jeden krok (vlastní port; 3724 už drží ten společný)
    protected static void SeServerem(string svet, string priznak, Action<string> krok)
    {
        string adresa = "http://127.0.0.1:" + VolnyPort();
        var p = SpustServer(svet, adresa, priznak);
        try { krok(adresa); }
        finally { p.Kill(); }
    }

    // Na chvíli bez serveru (stejná adresa, pak znovu)
    protected static void BezServeru(Action krok)
    {
        // Waits for exit so the port is free again before the restart.
        server.Kill();
        server.WaitForExit();
        try { krok(); }
        finally { server = SpustServer(Svet, Adresa, ""); }
    }

    public static string Stahni(string url)
    {
        using (var wc = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 }) return wc.DownloadString(url);
    }

    // Spouštěč IxdeMex.exe jako samostatný proces; vrací, co vypsal
    protected static string Spoustec(string server, params string[] argumenty)
    {
        var si = new System.Diagnostics.ProcessStartInfo(typeof(Motor).Assembly.Location, string.Join(" ", argumenty.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        si.EnvironmentVariables["ELRORO_SERVER"] = server;
        using (var p = System.Diagnostics.Process.Start(si))
        {
            // Reads all output before WaitForExit, so a full pipe buffer cannot block the child.
            string vystup = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return vystup;
        }
    }

    /// <summary>
    /// Polls every 50 ms and fails the test after 60 seconds, naming what it waited for.
    /// </summary>
    public static void Cekej(Func<bool> podminka, string co)
    {
        var cas = System.Diagnostics.Stopwatch.StartNew();
        while (!Plati(podminka))
        {
            Assert.True(cas.ElapsedMilliseconds < 60000, "Nedočkal jsem se: " + co);
            System.Threading.Thread.Sleep(50);
        }
    }

    // Soubor, který motor právě nahrazuje, chvíli chybí: to ještě není hotovo
    static bool Plati(Func<bool> podminka) { try { return podminka(); } catch (IOException) { return false; } }

    protected void DoRegistru(string slozka)
    {
        using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\ELRORO")) k.SetValue("Slozka", slozka);
    }

    // Okno tak, jak ho spouští Program: vlastní vlákno se smyčkou zpráv
    private protected Okno Otevri()
    {
        Okno o = null;
        var ukazano = new System.Threading.ManualResetEvent(false);
        // Background, so a window that is still open cannot keep the test run alive; ukazano is
        // set once the form is first shown.
        var vlakno = new System.Threading.Thread(() => { o = new Okno(); o.Shown += (s, e) => ukazano.Set(); Application.Run(o); }) { IsBackground = true };
        vlakno.SetApartmentState(System.Threading.ApartmentState.STA);
        vlakno.Start();
        Assert.True(ukazano.WaitOne(30000), "okno se neukázalo");
        okna.Add(o);
        return o;
    }

    private protected static void Zavri(Okno o)
    {
        // A window that is already closed makes Invoke throw InvalidOperationException, which is
        // ignored so Dispose can close every window it opened.
        try { o.Invoke((Action)o.Close); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs the function on the window thread, waits for it and returns its result.
    /// </summary>
    private protected static T V<T>(Okno o, Func<T> co) { return (T)o.Invoke(co); }
    /// <summary>
    /// Searches nested panels as well, and takes the first control with that name.
    /// </summary>
    private protected static Control Prvek(Okno o, string nazev) { return V(o, () => o.Controls.Find(nazev, true)[0]); }
    private protected static string Text(Okno o, string nazev) { return V(o, () => Prvek(o, nazev).Text); }
    private protected static bool Viditelny(Okno o, string nazev) { return V(o, () => Prvek(o, nazev).Visible); }
    /// <summary>
    /// Setting Text fires TextChanged, just as typing does.
    /// </summary>
    private protected static void Napis(Okno o, string nazev, string text) { V(o, () => Prvek(o, nazev).Text = text); }
    /// <summary>
    /// PerformClick raises Click only when the button can be selected, so a hidden or disabled
    /// button ignores it.
    /// </summary>
    private protected static void Klikni(Okno o, string nazev) { V(o, () => { ((Button)Prvek(o, nazev)).PerformClick(); return 0; }); }
}
}
