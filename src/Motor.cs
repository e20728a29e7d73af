/*
 * Runs a desktop game launcher. It finds or asks for the game folder, keeps that folder matched to
 * a file list from the server, manages a saved game account and starts the game with its login
 * prefilled. Start picks the folder and starts background status and news fetches. It then either
 * asks the window for a folder or calls Synchronizuj, and a one-minute timer calls Hlidej to
 * resynchronize when the version line changes. Synchronizace checks local files against Seznam and
 * the install record, passes missing ones to StahniSoubory, and only then writes the version file.
 * The synchronizuje flag, set under zamek, lets one sync or play run at a time, and every report
 * goes through Posli.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Elroro
{
class Motor
{
    /// <summary>
    /// Key under HKEY_CURRENT_USER where DoRegistru stores the chosen folder and ZRegistru reads it
    /// back.
    /// </summary>
    const string KLIC_REG = @"Software\ELRORO";

    /// <summary>
    /// May be null; Posli then writes messages to Log, and ZavriOkno does nothing.
    /// </summary>
    readonly Okno okno;
    public string Slozka;
    /// <summary>
    /// Shared by UI calls, timer callbacks and worker threads, hence volatile. pauza and konec make
    /// download and wait loops return. kontrolaHashu asks the next sync to hash files. pisenPustena
    /// lets the music message go out at most once per run.
    /// </summary>
    volatile bool pauza, konec, synchronizuje, hraBezi, kontrolaHashu, pisenPustena;
    System.Threading.Timer casovac, infoCasovac;
    /// <summary>
    /// Shared writer; Posli locks on it so lines from different threads don't interleave.
    /// </summary>
    public static System.IO.StreamWriter Log;
    string ucetJmeno, ucetHeslo;
    // Adresa serveru hry; ELRORO_SERVER ji nasměruje jinam
    static readonly string SERVER = Environment.GetEnvironmentVariable("ELRORO_SERVER") ?? "https://hra.example";
    /// <summary>
    /// Used by PostJson both for login with name and password and for session refresh with the
    /// token.
    /// </summary>
    static readonly string URL_SPOUSTEC = SERVER + "/elroro2/portal/api/spoustec.php";
    /// <summary>
    /// Set by PrihlasNaServeru, sent to the window with relace messages and renewed by
    /// HlidejRelaci.
    /// </summary>
    string token;

    public Motor(Okno o) { okno = o; }

    void Posli(Dictionary<string, object> z)
    {
        // Without a window the message is logged as JSON, prefixed with the time.
        if (okno != null) okno.Posli(z);
        else if (Log != null)
        {
            // Works on a copy, so masking the token does not change the dictionary the caller
            // still holds.
            var zaznam = new Dictionary<string, object>(z);
            if (zaznam.ContainsKey("token") && zaznam["token"] != null) zaznam["token"] = "***";
            lock (Log) { Log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(zaznam)); Log.Flush(); }
        }
    }
    void ZavriOkno() { if (okno != null) okno.Konec(); }

    // Strop hlasitosti hry podle WTF/Config.wtf: hlavní hlasitost × hlasitost hudby
    double StropZvukuHry()
    {
        // Defaults when the file or a line is missing: 1 × 0.4 gives a cap of 0.4.
        double hlas = 1, hudba = 0.4;
        bool vsechno = true, hudebni = true;
        try
        {
            string wtf = System.IO.Path.Combine(Slozka ?? "", "WTF", "Config.wtf");
            if (System.IO.File.Exists(wtf))
                foreach (string r in System.IO.File.ReadAllLines(wtf))
                {
                    // Matches lines such as SET Name "value"; group 1 is the name, group 2 the
                    // quoted value.
                    var m = System.Text.RegularExpressions.Regex.Match(r, "^SET\\s+(\\w+)\\s+\"([^\"]*)\"");
                    if (!m.Success) continue;
                    double hodnota;
                    // Invariant culture, so "0.5" parses with a dot on any locale; a non-numeric
                    // value leaves the default.
                    bool cislo = double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out hodnota);
                    switch (m.Groups[1].Value)
                    {
                        case "Sound_MasterVolume": if (cislo) hlas = hodnota; break;
                        case "Sound_MusicVolume": if (cislo) hudba = hodnota; break;
                        // Any value except "0" counts as enabled.
                        case "Sound_EnableAllSound": vsechno = m.Groups[2].Value != "0"; break;
                        case "Sound_EnableMusic": hudebni = m.Groups[2].Value != "0"; break;
                    }
                }
        }
        catch { }
        // Vypnutý zvuk nebo hudba – strop nula
        if (!(vsechno && hudebni)) return 0;
        // Clamped to 0..1; master 0.8 with music 0.5 gives 0.4.
        return Math.Max(0, Math.Min(1, hlas * hudba));
    }
    /// <summary>
    /// Calls Synchronizace directly on the calling thread, without the synchronizuje flag or a
    /// worker thread.
    /// </summary>
    public void TestStahovani(string slozka) { Slozka = slozka; Synchronizace(false); }

    /// <summary>
    /// Returns null when the key or value is absent, which Start treats as no folder chosen yet.
    /// </summary>
    static string ZRegistru()
    { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KLIC_REG)) return k == null ? null : k.GetValue("Slozka") as string; }
    static void DoRegistru(string s)
    { using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KLIC_REG)) k.SetValue("Slozka", s); }

    /// <summary>
    /// Only the drive root is used, so the folder need not exist yet; any failure reports 0 bytes.
    /// </summary>
    public static long VolneMisto(string slozka)
    {
        try { return new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(slozka))).AvailableFreeSpace; }
        catch { return 0; }
    }
    // Ke známé velikosti hry předem brát 2 GB navíc
    long znamaVelikost = 27500000000L;
    /// <summary>
    /// With the default 27,500,000,000 bytes this gives 29,500,000,000; ZjistiVerzi can only raise
    /// znamaVelikost, never lower it.
    /// </summary>
    public long Potreba() { return znamaVelikost + 2000000000L; }

    string Stahni(string url)
    {
        // DownloadString throws on network or HTTP errors; every caller catches them.
        using (var wc = new System.Net.WebClient())
        {
            wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "IxdeMex/1.1.3";
            // Vždy čerstvá odpověď: no-cache a unikátní parametr t
            wc.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache";
            wc.Encoding = System.Text.Encoding.UTF8;
            // Adds t with & when the URL already has a query; the tick count makes each request
            // URL different.
            return wc.DownloadString(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
        }
    }

    public void Start()
    {
        // Folder of the running executable, compared below with the game folder.
        string ja = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
        // Spouštěč ve složce hry ji bere za svou, jinak se složka čte z registru
        if (System.IO.File.Exists(System.IO.Path.Combine(ja, "elroro-nainstalovano.txt")) ||
            System.IO.File.Exists(System.IO.Path.Combine(ja, "Wow.exe")))
            Slozka = ja; else Slozka = ZRegistru();
        // Info and Novinky queue their work on the thread pool, so Start continues without waiting
        // for the network.
        Info();
        Novinky();
        // Refreshes server status every minute, starting one minute from now.
        infoCasovac = new System.Threading.Timer(_ => Info(), null, 60000, 60000);
        NactiUcet();
        // Removes a login file left over from an earlier launch.
        SmazPrihlaseni();
        if (Slozka == null)
        {
            // Only suggested to the window; nothing is created until PotvrdSlozku.
            const string navrhSlozky = @"C:\Games\ELRORO";
            // Fetched only so that znamaVelikost, and so Potreba, can reflect the server's size;
            // on failure the default stays.
            try { ZjistiVerzi(); } catch { }
            Posli(Okno.Zprava("start", "slozka", navrhSlozky, "volne", VolneMisto(navrhSlozky), "potreba", Potreba()));
            Posli(Okno.Zprava("stav", "faze", "vyber"));
        }
        else
        {
            // Běží-li spouštěč mimo složku hotové hry, přestěhuje se do ní
            if (Slozka != ja && System.IO.File.Exists(System.IO.Path.Combine(Slozka, "IxdeMex.exe")) && JeHotovo() && PresunSeDoHry())
                return;
            // Reached when there is no relocation, including when the other copy is missing or the
            // world there is unfinished.
            Posli(Okno.Zprava("start", "slozka", Slozka));
            Synchronizuj(false);
        }
        // Not reached when the launcher relocated itself above, so a relocating instance never
        // starts the watch timer.
        casovac = new System.Threading.Timer(_ => Hlidej(), null, 60000, 60000);
    }

    /// <summary>
    /// Only sets the flag; download, wait and session loops check it and return.
    /// </summary>
    public void Zastav() { konec = true; }

    void Info()
    {
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            bool server = false;
            int online = -1;
            // Server je online, přijme-li spojení na přihlašovací port
            try
            {
                // Waits up to 4 s for the connection; server is true only if it connected in that
                // time.
                using (var tcp = new System.Net.Sockets.TcpClient())
                    server = tcp.BeginConnect(new Uri(SERVER).Host, 3724, null, null).AsyncWaitHandle.WaitOne(4000) && tcp.Connected;
            }
            catch { }
            // Počet hráčů ze stejného seznamu jako mapa
            try { online = ((System.Collections.ArrayList)new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Stahni(SERVER + "/elroro2/portal/api/mapa.php"))["hraci"]).Count; } catch { }
            // online is left out when the player list could not be read and stayed at -1.
            var z = Okno.Zprava("info", "server", server);
            if (online >= 0) z["online"] = online;
            Posli(z);
        });
    }

    void Novinky()
    {
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            // On any failure an empty list is still sent, so the window always gets a reply.
            try { Posli(Okno.Zprava("novinky", "polozky", new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(Stahni(SERVER + "/klient/novinky.json")))); }
            catch { Posli(Okno.Zprava("novinky", "polozky", new object[0])); }
        });
    }

    string[] ZjistiVerzi()
    {
        string[] kronika = Stahni(SERVER + "/klient/verze.txt").Replace("\r", "").Split('\n');
        // Třetí řádek kroniky nese celkovou velikost světa
        if (kronika.Length > 2) { long napocet; if (long.TryParse(kronika[2], out napocet) && napocet > 0) znamaVelikost = Math.Max(napocet, znamaVelikost); }
        // All lines are returned; Synchronizace writes them to elroro-verze.txt, where JeHotovo
        // looks for "kompletni".
        return kronika;
    }

    List<Soubor> Seznam()
    {
        var s = new List<Soubor>();
        // Řádek: cesta, url, velikost a hash oddělené tabulátorem
        foreach (string r in Stahni(SERVER + "/klient/soubory.txt").Replace("\r", "").Split('\n'))
        {
            // Short lines, such as a trailing empty one, paths leading outside the folder and
            // non-hex hashes are skipped. A non-numeric size makes long.Parse throw, and
            // Synchronizace then treats the whole list as unreachable.
            string[] p = r.Split('\t');
            if (p.Length >= 4 && UvnitrSlozky(p[0]) && p[3].All(Uri.IsHexDigit)) s.Add(new Soubor { Cesta = p[0], Url = p[1], Velikost = long.Parse(p[2]), Hash = p[3] });
        }
        return s;
    }

    // Cesta ze seznamu musí vést dovnitř složky hry
    bool UvnitrSlozky(string relativni)
    {
        try
        {
            // With no folder chosen yet, paths are checked against the current directory.
            string zaklad = string.IsNullOrEmpty(Slozka) ? "." : Slozka;
            // The trailing separator stops a sibling such as ELRORO2 from passing as inside
            // ELRORO; a path like ..\x resolves outside and fails.
            string koren = System.IO.Path.GetFullPath(zaklad).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            string cesta = System.IO.Path.GetFullPath(System.IO.Path.Combine(zaklad, relativni));
            // Case-insensitive, matching Windows path rules.
            return cesta.StartsWith(koren, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Install record: one key per line for each file verified in place; needs Slozka to be set.
    /// </summary>
    string SouborStavu { get { return System.IO.Path.Combine(Slozka, "elroro-nainstalovano.txt"); } }

    // Hotový svět: Wow.exe, evidence souborů a kompletní verze
    bool JeHotovo()
    {
        // Any read error, such as a missing version file, counts as not finished.
        try { return System.IO.File.Exists(System.IO.Path.Combine(Slozka, "Wow.exe")) && System.IO.File.Exists(SouborStavu)
            && System.IO.File.ReadAllText(System.IO.Path.Combine(Slozka, "elroro-verze.txt")).Contains("kompletni");
        } catch { return false; }
    }

    // Uživatel zvolil složku v okně; spouštěč se do ní zkopíruje, zapíše ji do registru a stahuje se tam.
    public void PotvrdSlozku(string slozka)
    {
        try
        {
            // Succeeds if the folder already exists. If writing is not allowed it throws, and the
            // catch below sends the window back to folder selection.
            System.IO.Directory.CreateDirectory(slozka);
            Slozka = slozka;
            DoRegistru(slozka);
            string cil = System.IO.Path.Combine(slozka, "IxdeMex.exe");
            // The copy is skipped when already running from the target, and it overwrites an older
            // copy.
            if (!cil.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                System.IO.File.Copy(Application.ExecutablePath, cil, true);
            Zastupci(cil);
            RegistrujOdinstalaci(cil);
            Posli(Okno.Zprava("start", "slozka", slozka));
            Posli(Okno.Zprava("listek", "text", "Spouštěč je ve složce hry a zástupce ELRORO na ploše. Stahuji svět…"));
            Synchronizuj(false);
        }
        catch (Exception e)
        {
            Posli(Okno.Zprava("stav", "faze", "vyber"));
            Posli(Okno.Zprava("listek", "text", "Do složky nejde zapisovat: " + e.Message, "zvuk", "chyba"));
        }
    }

    // Zkratky na ploše a v nabídce Start
    static void Zastupci(string exe)
    {
        // One shortcut on the desktop and one in the Start menu Programs folder.
        string[] cile = { System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ELRORO.lnk"), System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ELRORO.lnk") };
        Type t; object shell;
        // WScript.Shell is created late-bound through COM; if that fails, no shortcuts are made
        // and nothing is reported.
        try { t = Type.GetTypeFromProgID("WScript.Shell"); shell = Activator.CreateInstance(t); } catch { return; }
        foreach (string cil in cile)
        {
            try
            {
                // Each shortcut is built and saved on its own, so a failure on one target does not
                // stop the other.
                object odkaz = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { cil });
                Type o = odkaz.GetType();
                o.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, odkaz, new object[] { exe });
                o.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, odkaz, new object[] { System.IO.Path.GetDirectoryName(exe) });
                o.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, odkaz, new object[] { "ELRORO - spouštěč hry" });
                // ",0" selects the first icon inside the executable.
                o.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, odkaz, new object[] { exe + ",0" });
                o.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, odkaz, null);
            }
            catch { }
        }
    }

    // Položka v seznamu programů Windows s odinstalací
    static void RegistrujOdinstalaci(string exe)
    {
        try
        {
            // Written under the current user, so no elevation is needed. The uninstall entry runs
            // the copied executable with --odinstalovat.
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ELRORO"))
            {
                k.SetValue("DisplayName", "ELRORO");
                k.SetValue("Publisher", "Elroro");
                k.SetValue("DisplayVersion", "1.1.3");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", System.IO.Path.GetDirectoryName(exe));
                k.SetValue("URLInfoAbout", SERVER + "/elroro2/");
                k.SetValue("UninstallString", "\"" + exe + "\" --odinstalovat");
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
            }
        }
        catch { }
    }

    // Spouštěč ve složce hry se spustí znovu odtamtud a tento skončí
    bool PresunSeDoHry()
    {
        string cil = System.IO.Path.Combine(Slozka, "IxdeMex.exe");
        // Returns false when already running from the game folder or no copy is there, so callers
        // carry on normally.
        if (cil.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(cil)) return false;
        try { Program.Restartuj(cil, Slozka); }
        catch { return false; }
        // Stops this instance's loops once the copy in the game folder has been launched.
        konec = true;
        ZavriOkno();
        return true;
    }

    public void Pauza(bool p)
    {
        // StahniSoubory returns at its next check and keeps the .part file, so resuming continues
        // from its length.
        pauza = p;
        if (p) Posli(Okno.Zprava("stav", "faze", "pauza", "text", "Stahování pozastaveno – pokračuje se tam, kde skončilo."));
        else Synchronizuj(false);
    }

    public void Kontrola()
    {
        // One-shot: the next Synchronizace reads it and clears it.
        kontrolaHashu = true;
        Synchronizuj(false);
    }

    // Hra běží, je-li spuštěný Wow.exe z této složky (nejde-li cestu zjistit, bere se, že běží)
    bool HraBezi()
    {
        try
        {
            // Matches by process name, then checks whether the main module path starts with the
            // game folder.
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName("Wow"))
            {
                try
                {
                    // With no folder every such process counts. If reading MainModule throws, for
                    // example because access is denied, the process also counts as running.
                    if (Slozka == null || p.MainModule.FileName.StartsWith(Slozka, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { return true; }
            }
        }
        catch { }
        return false;
    }

    void Hlidej()
    {
        // Skips while stopping, syncing, paused, or before a folder exists.
        if (konec || synchronizuje || Slozka == null || pauza) return;
        // znamaVerze is set only after a completed sync, so until then a differing first line
        // starts a silent sync; fetch errors are ignored.
        try { if (ZjistiVerzi()[0] != znamaVerze) Synchronizuj(true); } catch { }
    }

    public void Synchronizuj(bool tiche)
    {
        // Check and set in one lock, so two callers cannot both start; the worker clears the flag
        // in finally.
        lock (zamek) { if (synchronizuje) return; synchronizuje = true; }
        // Starting a sync also ends a pause.
        pauza = false;
        // Background thread, so it does not keep the process alive on exit.
        new System.Threading.Thread(() =>
        {
            try { Synchronizace(tiche); }
            catch (Exception e) { Stav("chyba", "Aktualizace se nepovedla: " + e.Message); }
            finally { synchronizuje = false; }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A null text leaves the text key out of the message.
    /// </summary>
    void Stav(string faze, string text)
    {
        var z = Okno.Zprava("stav", "faze", faze);
        if (text != null) z["text"] = text;
        Posli(z);
    }

    string znamaVerze = "";
    /// <summary>
    /// Guards the synchronizuje check-and-set in Synchronizuj and Hrat.
    /// </summary>
    readonly object zamek = new object();

    /// <summary>
    /// Returns true only when the world is complete, nothing is still uploading and no relocation
    /// happened; Hrat starts the game only then.
    /// </summary>
    bool Synchronizace(bool tiche)
    {
        // tiche suppresses the opening status and the failure reports.
        if (!tiche) Stav("kontrola", "Ptám se kroniky, co je nového…");
        string[] kronika;
        List<Soubor> seznam;
        try
        {
            kronika = ZjistiVerzi();
            seznam = Seznam();
        }
        catch (Exception e)
        {
            // Server down but the world is complete: report ready so the game can still be played
            // with what is installed.
            if (JeHotovo() && !tiche) { Stav("pripraveno", null); Posli(Okno.Zprava("listek", "text", "Server teď neodpovídá – hraješ s verzí, kterou máš.")); }
            else if (!tiche) Stav("offline", "Server neodpovídá (" + e.Message + "). Zkusím to znovu.");
            return false;
        }

        bool nahravaSe = kronika.Length > 3 && kronika[3].Trim() == "nahrava";
        // Sum of all listed sizes, used as the final progress total.
        long celkem = seznam.Sum(s => s.Velikost);
        // Evidence souborů, které už jsou stažené
        var mam = new HashSet<string>();
        // Without a record file, a file passes on existence and size alone; with one, its key must
        // also be listed.
        bool evidence = System.IO.File.Exists(SouborStavu);
        if (evidence) foreach (string r in System.IO.File.ReadAllLines(SouborStavu)) mam.Add(r.Trim());

        var chybi = new List<Soubor>();
        long hotovo = 0;
        int i = 0;
        foreach (Soubor s in seznam)
        {
            i++;
            string cesta = System.IO.Path.Combine(Slozka, s.Cesta);
            System.IO.FileInfo f = new System.IO.FileInfo(cesta);
            // A file counts as present when it exists, has the listed size and, if a record
            // exists, has its key recorded.
            bool ok = f.Exists && f.Length == s.Velikost && (!evidence || mam.Contains(s.Klic));
            // Statistiky obnovuje spouštěč sám před startem hry
            if (!ok && f.Exists && s.Cesta.Replace('\\', '/').Equals("Interface/GlueXML/ElroroStats.lua", StringComparison.OrdinalIgnoreCase)) ok = true;
            // Only files that already passed the cheaper checks are hashed; missing ones are
            // verified after download anyway.
            if (ok && kontrolaHashu)
            {
                Posli(Okno.Zprava("stav", "faze", "kontrola", "text", "Kontroluji " + s.Cesta));
                Posli(Okno.Zprava("prubeh", "hotovo", hotovo, "celkem", celkem, "rychlost", 0, "soubor", "Kontroluji " + s.Cesta));
                // HashSouboru returns lowercase hex and the comparison is exact, so the list's
                // hash must be lowercase to match.
                ok = HashSouboru(cesta) == s.Hash;
            }
            if (ok) { hotovo += s.Velikost; mam.Add(s.Klic); }
            else chybi.Add(s);
        }

        // Cleared after one pass, whether or not any file was hashed.
        kontrolaHashu = false;
        // Saves progress before downloading; this write keeps every known key, sorted.
        UlozStav(seznam, mam);

        if (chybi.Count > 0)
        {
            // Music is sent only when more than 5,000,000,000 bytes are missing and not yet played
            // in this run.
            if (chybi.Sum(s => s.Velikost) > 5000000000L && !pisenPustena)
            {
                pisenPustena = true;
                string[] pisne = { "muz-intro-navrat.mp3", "zena-intro-navrat.mp3" };
                // Picks one of the two tracks at random.
                Posli(Okno.Zprava("hudba", "url", "hudba/" + pisne[new Random().Next(pisne.Length)]));
            }
            // Files cannot be replaced under a running game, so this polls every 3 s until it
            // closes or the launcher stops.
            if (HraBezi())
            {
                Posli(Okno.Zprava("listek", "text", "Je tu aktualizace ELRORO. Do spuštěné hry ji nainstalovat nejde – dokončím ji sama, jakmile hru zavřeš."));
                Stav("ceka-na-hru", "Aktualizace čeká na zavření hry…");
                while (HraBezi() && !konec) System.Threading.Thread.Sleep(3000);
                if (konec) return false;
            }
            // Download progress starts from 0 over the missing bytes only; with 3 GB missing out
            // of 30 GB it shows 0 of 3 GB.
            if (!StahniSoubory(chybi, 0, chybi.Sum(x => x.Velikost), seznam, mam)) return false;
        }

        // Recorded only after every download succeeded, so Hlidej tries again after a failed run.
        znamaVerze = kronika[0];
        // JeHotovo looks for "kompletni" in this file, so the version lines decide whether the
        // world counts as finished.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Slozka, "elroro-verze.txt"), string.Join("\n", kronika));
        // Clean rewrite: only keys from the current list that are present, in list order.
        UlozStav(seznam, mam, true);
        Posli(Okno.Zprava("prubeh", "hotovo", celkem, "celkem", celkem, "rychlost", 0));
        // Returns false while the world is still uploading, so Hrat does not start the game.
        if (nahravaSe)
        {
            Stav("ceka-na-server", "Svět se ještě nahrává na server – stáhnuto vše, co tam je (" + Velikost(celkem) + "). Další díly si beru průběžně, nech mě běžet.");
            return false;
        }
        if (PresunSeDoHry()) return false;
        // hraBezi is set by SpustHru while the game it launched is running.
        Stav(hraBezi ? "hra-bezi" : "pripraveno", null);
        return true;
    }

    void UlozStav(List<Soubor> seznam, HashSet<string> mam)
    {
        UlozStav(seznam, mam, false);
    }
    // Nacisto nese jen soubory, které odpovídají kronice.
    void UlozStav(List<Soubor> seznam, HashSet<string> mam, bool nacisto)
    {
        try
        {
            // Clean mode filters to the current list in list order; otherwise every known key,
            // sorted.
            IEnumerable<string> klice = nacisto ? seznam.Where(s => mam.Contains(s.Klic)).Select(s => s.Klic) : mam.OrderBy(x => x);
            // Write errors are ignored; without a record the next sync falls back to size-only
            // checks.
            System.IO.File.WriteAllLines(SouborStavu, klice.ToArray());
        }
        catch { }
    }

    static string HashSouboru(string cesta)
    {
        // FileShare.ReadWrite lets hashing proceed while another process has the file open; 1 MiB
        // buffer.
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        using (System.IO.FileStream fs = new System.IO.FileStream(cesta, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 1 << 20))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Divides by 1024 up to GB and uses a decimal comma. 1536 gives "1,5 kB"; 1,610,612,736 gives
    /// "1,50 GB".
    /// </summary>
    static string Velikost(long b)
    {
        string[] jm = { "B", "kB", "MB", "GB" };
        double v = b;
        int i = 0;
        // Stops at GB, so larger sizes stay in GB.
        for (; v >= 1024 && i < 3; v /= 1024, i++) ;
        return v.ToString(i == 3 ? "0.00" : "0.0").Replace('.', ',') + " " + jm[i];
    }

    // Stahuje chybějící soubory do skryté složky s navazováním, ověří hash a přesune je na místo
    bool StahniSoubory(List<Soubor> chybi, long hotovo, long celkem, List<Soubor> seznam, HashSet<string> mam)
    {
        // Part files survive an interrupted run here, so the next run resumes them.
        string tmp = System.IO.Path.Combine(Slozka, ".elroro-stahovani");
        System.IO.Directory.CreateDirectory(tmp);
        // Hiding is optional; a failure is ignored.
        try { System.IO.File.SetAttributes(tmp, System.IO.FileAttributes.Hidden | System.IO.FileAttributes.Directory); } catch { }
        Stav("stahuje", "Stahuji…");
        var cas = System.Diagnostics.Stopwatch.StartNew();
        double rychl = 0;
        long posledniHotovo = hotovo;
        long posledniCas = 0;
        // Set when the running launcher itself is replaced, which triggers a restart after all
        // files.
        bool novySpoustec = false;

        foreach (Soubor s in chybi)
        {
            // Named by hash, so a changed file in the list gets a new part file instead of
            // appending to stale data.
            string cast = System.IO.Path.Combine(tmp, s.Hash + ".part");
            int pokusy = 0;
            long zapocteno = 0;
            while (true)
            {
                if (konec) return false;
                if (pauza) return false;
                // The part file's length is the resume offset; a part longer than the file is
                // stale, so it is deleted and restarted.
                long stazeno = System.IO.File.Exists(cast) ? new System.IO.FileInfo(cast).Length : 0;
                if (stazeno > s.Velikost) { System.IO.File.Delete(cast); stazeno = 0; }
                // zapocteno is how much of this file is already in hotovo, so retries adjust by
                // the difference instead of adding twice. 10 MB on disk with 0 counted adds 10 MB.
                hotovo += stazeno - zapocteno;
                zapocteno = stazeno;
                posledniHotovo = hotovo;
                try
                {
                    if (stazeno < s.Velikost)
                    {
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(SERVER + "/klient/ELRORO-WOW/" + s.Url);
                        req.UserAgent = "IxdeMex/1.1.3";
                        req.Timeout = 30000;
                        req.ReadWriteTimeout = 60000;
                        // Requests only the bytes after the offset through a Range header.
                        if (stazeno > 0) req.AddRange(stazeno);
                        using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                        using (System.IO.Stream proud = resp.GetResponseStream())
                        {
                            // Appends only when the server answered 206; any other answer
                            // overwrites the part from the start.
                            bool navazuje = stazeno > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
                            using (var fs = new System.IO.FileStream(cast, navazuje ? System.IO.FileMode.Append : System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 1 << 20))
                            {
                                // Server nenavázal – soubor se stahuje od začátku
                                if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                                {
                                    // Takes back the bytes of the discarded part that were already
                                    // counted in progress.
                                    hotovo -= stazeno;
                                    stazeno = 0;
                                    zapocteno = 0;
                                }
                                // 256 KiB read buffer.
                                byte[] buf = new byte[262144];
                                int n;
                                while ((n = proud.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fs.Write(buf, 0, n);
                                    stazeno += n;
                                    hotovo += n;
                                    zapocteno += n;
                                    long ted = cas.ElapsedMilliseconds;
                                    // Progress is reported at most about every 400 ms.
                                    if (ted - posledniCas > 400)
                                    {
                                        // Bytes since the last sample per second; Math.Max avoids
                                        // dividing by zero.
                                        double okamzita = (hotovo - posledniHotovo) * 1000.0 / Math.Max(1, ted - posledniCas);
                                        // Smoothed 85/15 and the first sample taken as is: 10 MB/s
                                        // followed by 20 MB/s shows 11.5 MB/s.
                                        rychl = rychl == 0 ? okamzita : rychl * 0.85 + okamzita * 0.15;
                                        posledniHotovo = hotovo;
                                        posledniCas = ted;
                                        Posli(Okno.Zprava("prubeh", "hotovo", hotovo, "celkem", celkem, "rychlost", (long)rychl, "soubor", s.Cesta));
                                    }
                                    // Pausing or stopping mid-file leaves the part file for
                                    // resuming.
                                    if (pauza || konec) return false;
                                }
                            }
                        }
                    }
                    Posli(Okno.Zprava("prubeh", "hotovo", hotovo, "celkem", celkem, "rychlost", (long)rychl, "soubor", "Ověřuji " + s.Cesta));
                    // A fully downloaded part skips the request and goes straight here. On a
                    // mismatch the part is deleted and the throw sends it to the retry path.
                    if (HashSouboru(cast) != s.Hash)
                    {
                        hotovo -= zapocteno;
                        zapocteno = 0;
                        System.IO.File.Delete(cast);
                        throw new System.IO.IOException("poškozený soubor " + s.Cesta + " – stahuji znovu");
                    }
                    string cil = System.IO.Path.Combine(Slozka, s.Cesta);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cil));
                    // Běžící spouštěč se nahradit nedá – odsune se stranou a po stažení se restartuje
                    if (cil.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        System.IO.File.Move(cil, cil + ".stary");
                        // The replacement lands under the old name; a restart follows after all
                        // files.
                        novySpoustec = true;
                    }
                    // Retries the move while the game holds the file; when the game is not running
                    // the error goes to the outer retry.
                    while (true)
                    {
                        try
                        {
                            // File.Move does not overwrite, so the old file is deleted first.
                            if (System.IO.File.Exists(cil)) System.IO.File.Delete(cil);
                            System.IO.File.Move(cast, cil);
                            break;
                        }
                        catch (System.IO.IOException)
                        {
                            if (!HraBezi()) throw;
                            Stav("ceka-na-hru", "Soubor " + s.Cesta + " drží spuštěná hra – dokončím po jejím zavření.");
                            while (HraBezi() && !konec) System.Threading.Thread.Sleep(3000);
                            Stav("stahuje", "Stahuji…");
                        }
                    }
                    // Recorded per file at once, so an interrupted run keeps every finished file.
                    mam.Add(s.Klic);
                    System.IO.File.AppendAllText(SouborStavu, s.Klic + Environment.NewLine);
                    // Leaves the retry loop and moves on to the next missing file.
                    break;
                }
                catch (Exception e)
                {
                    // A pause or stop that caused the error returns without counting an attempt.
                    if (pauza || konec) return false;
                    pokusy++;
                    // Gives up after the ninth failure. Waits grow by 2 s per attempt, so 6 s
                    // after the third; the 30 s cap is never reached within eight.
                    if (pokusy > 8)
                    {
                        Stav("chyba", "Stahování se nedaří: " + e.Message);
                        return false;
                    }
                    Posli(Okno.Zprava("prubeh", "hotovo", hotovo, "celkem", celkem, "rychlost", 0, "soubor", "Spojení vypadlo, zkouším znovu (" + pokusy + ")…"));
                    System.Threading.Thread.Sleep(Math.Min(30000, 2000 * pokusy));
                }
            }
        }

        // The temporary folder is removed only after every file succeeded.
        try { System.IO.Directory.Delete(tmp, true); } catch { }
        if (novySpoustec)
        {
            Posli(Okno.Zprava("listek", "text", "Spouštěč se aktualizoval, za okamžik naběhne znovu."));
            System.Threading.Thread.Sleep(1500);
            // Returns false after restarting, so Synchronizace does not report readiness from this
            // instance.
            try { Program.Restartuj(System.IO.Path.Combine(Slozka, "IxdeMex.exe"), Slozka); } catch { }
            konec = true;
            ZavriOkno();
            return false;
        }
        return true;
    }

    // Čerstvé statistiky pro hru; zapíšou se jen v očekávaném tvaru
    void ObnovStatistiky()
    {
        try
        {
            // Short 3 s timeouts so a slow server delays the launch only briefly.
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(SERVER + "/elroro2/portal/api/klient_stats.php?t=" + DateTime.UtcNow.Ticks);
            req.Timeout = 3000;
            req.ReadWriteTimeout = 3000;
            req.UserAgent = "IxdeMex/1.1.3";
            string text;
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var cteni = new System.IO.StreamReader(resp.GetResponseStream(), new System.Text.UTF8Encoding(false)))
                text = cteni.ReadToEnd();
            // Lines are trimmed and trailing empty lines removed for the checks only; the
            // untouched text is what gets written.
            List<string> radky = text.Replace("\r\n", "\n").Split('\n').Select(x => x.TrimEnd()).ToList();
            while (radky.Count > 0 && radky[radky.Count - 1].Length == 0) radky.RemoveAt(radky.Count - 1);
            if (radky.Count < 3 || !radky[0].StartsWith("-- ") || radky[1] != "ELRORO_STATS = {" || radky[radky.Count - 1] != "}") return;
            string cil = System.IO.Path.Combine(Slozka, "Interface", "GlueXML", "ElroroStats.lua");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cil));
            // Written to .novy first, so a failed download never leaves a half-written stats file
            // in place.
            System.IO.File.WriteAllText(cil + ".novy", text, new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(cil)) System.IO.File.Delete(cil);
            System.IO.File.Move(cil + ".novy", cil);
        }
        catch { }
    }

    public void Hrat(bool schovat)
    {
        // An account must be loaded or logged in first; the game is prefilled with it.
        if (string.IsNullOrEmpty(ucetJmeno)) { Posli(Okno.Zprava("listek", "text", "Nejdřív se přihlas herním účtem.", "zvuk", "chyba")); return; }
        // Same single-run guard as Synchronizuj; if a sync is already running this returns without
        // a message.
        lock (zamek) { if (synchronizuje) return; synchronizuje = true; }
        pauza = false;
        Stav("kontrola", "Ověřuji, že máš aktuální svět…");
        new System.Threading.Thread(() =>
        {
            bool hotovo = false;
            try { hotovo = Synchronizace(false); }
            catch (Exception e) { Stav("chyba", "Aktualizace se nepovedla: " + e.Message); }
            finally { synchronizuje = false; }
            // Runs after the flag is cleared, and only if the sync finished and the launcher is
            // not stopping.
            if (hotovo && konec == false) SpustHru(schovat);
        }) { IsBackground = true }.Start();
    }

    // --- Herní účet a server ---

    static readonly byte[] ENTROPIE = System.Text.Encoding.UTF8.GetBytes("IxdeMex-ucet");

    /// <summary>
    /// Under Program.DataDir rather than the game folder.
    /// </summary>
    string SouborUctu { get { return System.IO.Path.Combine(Program.DataDir, "ucet.dat"); } }
    /// <summary>
    /// With no folder this becomes a relative path; SmazPrihlaseni checks Slozka first.
    /// </summary>
    string SouborPrihlaseni { get { return System.IO.Path.Combine(Slozka ?? "", "Interface", "GlueXML", "ElroroLogin.lua"); } }

    void NactiUcet()
    {
        try
        {
            if (!System.IO.File.Exists(SouborUctu)) { Posli(Okno.Zprava("ucet", "prihlasen", false)); return; }
            // DPAPI with CurrentUser: only this Windows user can decrypt it. The content is name,
            // newline, password.
            string r = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(SouborUctu), ENTROPIE, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            int o = r.IndexOf('\n');
            // With no newline, or one at the very start, it returns without sending any account
            // message.
            if (o < 1) return;
            ucetJmeno = r.Substring(0, o);
            ucetHeslo = r.Substring(o + 1);
            Posli(Okno.Zprava("ucet", "prihlasen", true, "jmeno", ucetJmeno));
            // Ověří uložené heslo na pozadí – kdyby je někdo změnil jinde
            string j0 = ucetJmeno, h0 = ucetHeslo;
            // Re-checks in the background. Only a message containing "nesedí", such as the 401
            // default, logs out; network errors keep the saved account.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string z = PrihlasNaServeru(j0, h0, true);
                    if (z != null && z.IndexOf("nesedí", StringComparison.OrdinalIgnoreCase) >= 0)
                    { Odhlas(); Posli(Okno.Zprava("ucet", "prihlasen", false, "chyba", "Uložené heslo už neplatí, přihlas se znovu.")); }
                }
                catch { }
            });
        }
        catch { Posli(Okno.Zprava("ucet", "prihlasen", false)); }
    }

    // POST JSON, vrací kód odpovědi a přečtený slovník (ať kód přijde i s chybovou hláškou)
    int PostJson(string url, Dictionary<string, string> data, out Dictionary<string, object> odpoved)
    {
        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = "application/json; charset=utf-8";
        req.Timeout = 15000;
        req.UserAgent = "IxdeMex/1.1.3";
        byte[] telo = System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data));
        using (System.IO.Stream proud = req.GetRequestStream()) proud.Write(telo, 0, telo.Length);
        string cela;
        int kod;
        try
        {
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var cteni = new System.IO.StreamReader(resp.GetResponseStream()))
            { cela = cteni.ReadToEnd(); kod = (int)resp.StatusCode; }
        }
        catch (System.Net.WebException e)
        {
            // Chybové odpovědi serveru nesou i hlášku – čtou se stejně
            var odmitnuti = e.Response as System.Net.HttpWebResponse;
            // Errors without an HTTP response, such as timeouts, are rethrown to the caller.
            if (odmitnuti == null) throw;
            using (var cteni = new System.IO.StreamReader(odmitnuti.GetResponseStream())) cela = cteni.ReadToEnd();
            kod = (int)odmitnuti.StatusCode;
        }
        // A body that is not JSON gives an empty dictionary, so callers see only the status code.
        try { odpoved = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(cela); }
        catch { odpoved = new Dictionary<string, object>(); }
        return kod;
    }

    // Přihlásí účet na serveru; vrací null, nebo chybovou hlášku
    string PrihlasNaServeru(string jmeno, string heslo, bool posliPostavy)
    {
        Dictionary<string, object> odpoved;
        int kod = PostJson(URL_SPOUSTEC, new Dictionary<string, string> { { "jmeno", jmeno }, { "heslo", heslo } }, out odpoved);
        // Success needs both status 200 and a token.
        if (kod == 200 && odpoved.ContainsKey("token"))
        {
            token = (string)odpoved["token"];
            // Uses the server's spelling of the name when given, otherwise the input in upper
            // case.
            ucetJmeno = odpoved.ContainsKey("jmeno") ? (string)odpoved["jmeno"] : jmeno.ToUpperInvariant();
            ucetHeslo = heslo;
            var z = Okno.Zprava("ucet", "prihlasen", true, "jmeno", ucetJmeno);
            if (posliPostavy && odpoved.ContainsKey("postavy")) z["postavy"] = odpoved["postavy"];
            Posli(z);
            return null;
        }
        // A server message wins; otherwise 401 gives the wrong-credentials text and other codes
        // include the code.
        if (odpoved.ContainsKey("zprava")) return (string)odpoved["zprava"];
        return kod == 401 ? "Jméno nebo heslo nesedí." : "Přihlášení se nepovedlo (" + kod + ").";
    }

    public void Prihlas(string jmeno, string heslo, bool zapamatovat)
    {
        // Only the name is trimmed; the password is sent as typed.
        jmeno = (jmeno ?? "").Trim();
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                string z = PrihlasNaServeru(jmeno, heslo, true);
                if (z != null) { Posli(Okno.Zprava("ucet", "prihlasen", false, "chyba", z)); return; }
                // Saves encrypted credentials, or deletes an existing file when not remembering.
                if (zapamatovat)
                {
                    System.IO.Directory.CreateDirectory(Program.DataDir);
                    System.IO.File.WriteAllBytes(SouborUctu, System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(ucetJmeno + "\n" + ucetHeslo), ENTROPIE, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                else { try { if (System.IO.File.Exists(SouborUctu)) System.IO.File.Delete(SouborUctu); } catch { } }
                Posli(Okno.Zprava("listek", "text", "Přihlášeno jako " + ucetJmeno + ". Hra bude mít jméno i heslo vyplněné."));
            }
            catch (Exception e) { Posli(Okno.Zprava("ucet", "prihlasen", false, "chyba", "Server neodpovídá: " + e.Message)); }
        });
    }

    // Relace se obnovuje, dokud hra běží
    void HlidejRelaci()
    {
        // Every 300 s while the game runs; ends when the game exits or the launcher stops.
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            while (konec == false)
            {
                for (int i = 0; i < 300 && konec == false; i++) System.Threading.Thread.Sleep(1000);
                if (konec || HraBezi() == false) return;
                try
                {
                    Dictionary<string, object> odpoved;
                    // On 401 it logs in again with the stored credentials and sends the new token
                    // to the window; other codes are ignored.
                    int kod = PostJson(URL_SPOUSTEC, new Dictionary<string, string> { { "token", token ?? "" } }, out odpoved);
                    if (kod == 401 && ucetJmeno != null && PrihlasNaServeru(ucetJmeno, ucetHeslo, false) == null)
                        Posli(Okno.Zprava("relace", "token", token));
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// Clears the credentials in memory, the saved file and the login file, then tells the window.
    /// </summary>
    public void Odhlas()
    { token = ucetJmeno = ucetHeslo = null; try { if (System.IO.File.Exists(SouborUctu)) System.IO.File.Delete(SouborUctu); } catch { } SmazPrihlaseni(); Posli(Okno.Zprava("ucet", "prihlasen", false)); }

    /// <summary>
    /// Each UTF-8 byte becomes a three-digit decimal escape, so "Ab" gives "\065\098", é gives
    /// "\195\169", and quotes cannot break the string.
    /// </summary>
    static string LuaRetezec(string t)
    {
        var o = new System.Text.StringBuilder("\"");
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(t ?? "")) o.Append('\\').Append(b.ToString("000"));
        return o.Append('"').ToString();
    }

    void ZapisPrihlaseni()
    {
        // Nothing is written without both a name and a password.
        if (string.IsNullOrEmpty(ucetJmeno) || string.IsNullOrEmpty(ucetHeslo)) return;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SouborPrihlaseni));
            System.IO.File.WriteAllText(SouborPrihlaseni, "-- ELRORO: automaticke prihlaseni ze spoustece, smaze se hned po startu hry\nELRORO_LOGIN = { ucet = " + LuaRetezec(ucetJmeno) + ", heslo = " + LuaRetezec(ucetHeslo) + " }\n", new System.Text.UTF8Encoding(false));
            // Deleted after 30 s; Start and Odhlas also remove leftovers.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => { System.Threading.Thread.Sleep(30000); SmazPrihlaseni(); });
        }
        catch { }
    }

    void SmazPrihlaseni()
    {
        try { if (Slozka != null && System.IO.File.Exists(SouborPrihlaseni)) System.IO.File.Delete(SouborPrihlaseni); }
        catch { }
    }

    // Čerstvý klient bez staré cache
    void SmazCache()
    {
        try { string cesta = System.IO.Path.Combine(Slozka, "Cache"); if (System.IO.Directory.Exists(cesta)) System.IO.Directory.Delete(cesta, true); }
        catch { }
    }

    void SpustHru(bool schovat)
    {
        string exe = System.IO.Path.Combine(Slozka ?? "", "Wow.exe");
        if (!System.IO.File.Exists(exe))
        {
            Posli(Okno.Zprava("listek", "text", "Wow.exe chybí – spusť Nastavení → Zkontrolovat soubory.", "zvuk", "chyba"));
            return;
        }
        try
        {
            // Nejdřív ověřit, že server přihlášení přijme
            string chyba = PrihlasNaServeru(ucetJmeno, ucetHeslo, false);
            if (chyba != null) { Stav("pripraveno", null); Posli(Okno.Zprava("listek", "text", "Přihlášení se nepovedlo: " + chyba, "zvuk", "chyba")); return; }
        }
        catch (Exception e) { Stav("pripraveno", null); Posli(Okno.Zprava("listek", "text", "Server neodpovídá, hru teď nespustím: " + e.Message, "zvuk", "chyba")); return; }
        // Order before launch: clear cache, refresh stats, write the login file, then start the
        // game.
        SmazCache();
        ObnovStatistiky();
        ZapisPrihlaseni();
        System.Diagnostics.Process p;
        // Started through the shell with the game folder as working directory.
        try { p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = Slozka, UseShellExecute = true }); }
        catch (Exception e) { Posli(Okno.Zprava("listek", "text", "Hru se nepodařilo spustit: " + e.Message, "zvuk", "chyba")); return; }
        hraBezi = true;
        Stav("hra-bezi", null);
        HlidejRelaci();
        // Sends the token together with the volume cap read from Config.wtf.
        Posli(Okno.Zprava("relace", "token", token, "strop", StropZvukuHry()));
        if (schovat && okno != null) okno.Schovej();
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            // Waits for the started process, then polls until no matching game process from the
            // folder remains.
            try { if (p != null) p.WaitForExit(); } catch { }
            while (HraBezi() && konec == false) System.Threading.Thread.Sleep(3000);
            hraBezi = false;
            // A null token tells the window the session is over.
            Posli(Okno.Zprava("relace", "token", null));
            if (konec) return;
            if (okno != null) okno.Ukaz();
            Stav("pripraveno", null);
            // Checks at once for a newer version instead of waiting for the timer.
            Hlidej();
        });
    }
}
}
