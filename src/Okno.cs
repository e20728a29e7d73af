/*
 * Implements the launcher's WinForms window, which only shows what the Motor reports and passes
 * the player's actions back to it. The constructor builds every control through Pridej under a
 * fixed Name, so tests can find them with Controls.Find, and wires buttons and menu items straight
 * to Motor methods. The Motor answers through dictionaries built by Zprava and handed to Posli,
 * which queues them onto the window thread, where Zobraz switches on the "typ" key to update
 * labels, panels, the progress bar and the music. Music runs through winmm MCI commands on the
 * alias "hudba", and its volume is capped by strop, which "relace" messages set and clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Elroro
{
// Okno spouštěče: ukazuje, co posílá Motor, a předává mu, co udělá hráč
class Okno : Form
{
    readonly Motor motor;
    /// <summary>
    /// Besides initial texts set here, these labels are written only by Zobraz, always on the
    /// window thread.
    /// </summary>
    readonly Label server, hraci, stav, prubehText, listek, misto, ucet, chyba;
    readonly ProgressBar prubeh;
    readonly TextBox novinky, slozka, jmeno, heslo;
    readonly CheckBox zapamatovat;
    readonly Button hrat, pozastavit, pokracovat;
    readonly Panel panelSlozky, panelPrihlaseni, panelUctu;
    readonly ToolStripMenuItem schovat;
    // Strop hlasitosti hudby, dokud běží hra (0–1)
    double strop = 1;
    /// <summary>
    /// Newline-joined character names from the last "ucet" message that carried a list; it survives
    /// later "ucet" messages without one and is cleared on logout.
    /// </summary>
    string postavy = "";

    /// <summary>
    /// Raw MCI entry point; its return code is never read, and it is called only through Mci.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int mciSendString(string prikaz, System.Text.StringBuilder odpoved, int delka, IntPtr okno);

    public Okno()
    {
        // The Motor gets the window before any control exists, but Motor.Start is wired only to
        // Shown below, so the motor's startup work runs after the whole form is built.
        motor = new Motor(this);
        Text = "ELRORO – spouštěč";
        ClientSize = new System.Drawing.Size(660, 480);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var menu = new MenuStrip();
        var nastaveni = new ToolStripMenuItem("Nastavení");
        // CheckOnClick flips the check on each click; Hrat reads its current value when the Play
        // button is pressed.
        schovat = new ToolStripMenuItem("Schovat spouštěč během hry") { Name = "schovat", CheckOnClick = true, Checked = true };
        nastaveni.DropDownItems.Add(schovat);
        // The Name "kontrola" is the key tests use to find this item in DropDownItems.
        nastaveni.DropDownItems.Add(new ToolStripMenuItem("Zkontrolovat soubory", null, (s, e) => motor.Kontrola()) { Name = "kontrola" });
        menu.Items.Add(nastaveni);
        MainMenuStrip = menu;
        Controls.Add(menu);

        // The second string is the control Name used for lookup; static captions get an empty name
        // because nothing looks them up.
        server = Pridej(this, new Label(), "server", "Server: zjišťuji…", 12, 34, 300, 20);
        hraci = Pridej(this, new Label(), "hraci", "", 330, 34, 318, 20);
        novinky = Pridej(this, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical }, "novinky", "Načítám novinky…", 12, 60, 380, 220);

        // The login and account panels share the same bounds; the "ucet" message shows exactly one
        // of them.
        panelPrihlaseni = Pridej(this, new Panel(), "panelPrihlaseni", "", 404, 60, 244, 220);
        Pridej(panelPrihlaseni, new Label(), "", "Jméno:", 0, 4, 70, 20);
        jmeno = Pridej(panelPrihlaseni, new TextBox(), "jmeno", "", 74, 0, 170, 22);
        Pridej(panelPrihlaseni, new Label(), "", "Heslo:", 0, 34, 70, 20);
        heslo = Pridej(panelPrihlaseni, new TextBox { UseSystemPasswordChar = true }, "heslo", "", 74, 30, 170, 22);
        zapamatovat = Pridej(panelPrihlaseni, new CheckBox(), "zapamatovat", "Zapamatovat", 74, 58, 170, 22);
        Pridej(panelPrihlaseni, new Button(), "prihlasit", "Přihlásit", 74, 86, 100, 28).Click += (s, e) => motor.Prihlas(jmeno.Text, heslo.Text, zapamatovat.Checked);
        chyba = Pridej(panelPrihlaseni, new Label { ForeColor = System.Drawing.Color.DarkRed }, "chyba", "", 0, 122, 244, 90);

        panelUctu = Pridej(this, new Panel { Visible = false }, "panelUctu", "", 404, 60, 244, 220);
        ucet = Pridej(panelUctu, new Label(), "ucet", "", 0, 0, 244, 170);
        Pridej(panelUctu, new Button(), "odhlasit", "Odhlásit", 0, 180, 100, 28).Click += (s, e) => motor.Odhlas();

        panelSlozky = Pridej(this, new Panel { Visible = false }, "panelSlozky", "", 12, 290, 636, 60);
        Pridej(panelSlozky, new Label(), "", "Složka hry:", 0, 4, 80, 20);
        slozka = Pridej(panelSlozky, new TextBox(), "slozka", "", 84, 0, 420, 22);
        // Every text change, including each keystroke, queries free space for the typed path and
        // compares it with what the game needs.
        slozka.TextChanged += (s, e) => misto.Text = Misto(Motor.VolneMisto(slozka.Text), motor.Potreba());
        Pridej(panelSlozky, new Button(), "prochazet", "Procházet…", 512, 0, 124, 26).Click += (s, e) =>
        {
            // The dialog opens at the current path; cancelling leaves the text untouched.
            using (var d = new FolderBrowserDialog { SelectedPath = slozka.Text })
                if (d.ShowDialog(this) == DialogResult.OK) slozka.Text = d.SelectedPath;
        };
        misto = Pridej(panelSlozky, new Label(), "misto", "", 84, 32, 420, 20);
        Pridej(panelSlozky, new Button(), "instalovat", "Instalovat sem", 512, 30, 124, 28).Click += (s, e) => motor.PotvrdSlozku(slozka.Text);

        stav = Pridej(this, new Label(), "stav", "", 12, 360, 636, 20);
        // A maximum of 1000 gives tenth-of-a-percent steps; the "prubeh" case scales to it.
        prubeh = Pridej(this, new ProgressBar { Maximum = 1000 }, "prubeh", "", 12, 384, 636, 20);
        prubehText = Pridej(this, new Label(), "prubehText", "", 12, 408, 636, 20);
        listek = Pridej(this, new Label(), "listek", "", 12, 432, 450, 40);
        // Pause and Continue sit on the same spot; one phase value can never make both visible.
        pozastavit = Pridej(this, new Button { Visible = false }, "pozastavit", "Pozastavit", 466, 440, 90, 30);
        pozastavit.Click += (s, e) => motor.Pauza(true);
        pokracovat = Pridej(this, new Button { Visible = false }, "pokracovat", "Pokračovat", 466, 440, 90, 30);
        pokracovat.Click += (s, e) => motor.Pauza(false);
        // Stays disabled until a "stav" message reports the phase "pripraveno".
        hrat = Pridej(this, new Button { Enabled = false }, "hrat", "Hrát", 562, 440, 86, 30);
        hrat.Click += (s, e) => motor.Hrat(schovat.Checked);

        Shown += (s, e) => motor.Start();
        // Also runs when Konec closes the window from the Motor's side.
        FormClosing += (s, e) => motor.Zastav();
    }

    /// <summary>
    /// Returns the control with its own type, so the constructor can add it and store it in a typed
    /// field in one step.
    /// </summary>
    static T Pridej<T>(Control rodic, T c, string nazev, string text, int x, int y, int w, int h) where T : Control
    {
        c.Name = nazev;
        c.Text = text;
        c.SetBounds(x, y, w, h);
        rodic.Controls.Add(c);
        return c;
    }

    // Zpráva od Motoru: z kteréhokoli vlákna
    public static Dictionary<string, object> Zprava(string typ, params object[] dvojice)
    {
        // Pairs are key, value; a trailing key without a value is dropped, and a repeated key
        // keeps the last value. Example: Zprava("listek", "text", "A", "zvuk") gives {typ: listek,
        // text: A}.
        var z = new Dictionary<string, object> { { "typ", typ } };
        for (int i = 0; i + 1 < dvojice.Length; i += 2) z[(string)dvojice[i]] = dvojice[i + 1];
        return z;
    }

    public void Posli(Dictionary<string, object> z) { VeVlakne(() => Zobraz(z)); }
    public void Konec() { VeVlakne(Close); }
    public void Schovej() { VeVlakne(Hide); }
    public void Ukaz() { VeVlakne(() => { Show(); Activate(); }); }

    // Do vlákna okna; zavřené okno už nic neukazuje
    void VeVlakne(Action a)
    {
        // BeginInvoke queues the action without waiting; when the window handle is missing or
        // destroyed it throws InvalidOperationException, and the message is then simply lost.
        try { BeginInvoke(a); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Gives "" for a null dictionary, a missing key or a null value, so Zobraz can read optional
    /// fields without checks.
    /// </summary>
    static string Hodnota(IDictionary<string, object> d, string klic)
    { object v; return d != null && d.TryGetValue(klic, out v) && v != null ? v.ToString() : ""; }

    /// <summary>
    /// Binary thresholds with current-culture decimals: 1572864 gives "1.5 MB", 500 bytes gives
    /// "0.5 kB", and 0 gives "0.0 kB".
    /// </summary>
    static string Velikost(long b)
    { return b >= 1073741824L ? (b / 1073741824.0).ToString("0.00") + " GB" : b >= 1048576L ? (b / 1048576.0).ToString("0.0") + " MB" : (b / 1024.0).ToString("0.0") + " kB"; }

    static string Misto(long volne, long potreba)
    { return "Volné místo: " + Velikost(volne) + ", hra potřebuje: " + Velikost(potreba) + (volne < potreba ? " – nestačí!" : ""); }

    static void Mci(string prikaz)
    {
        // Any failure, such as winmm being unavailable, is swallowed, so music just stays silent
        // while the window keeps working.
        try { mciSendString(prikaz, null, 0, IntPtr.Zero); }
        catch { }
    }

    void Zobraz(Dictionary<string, object> z)
    {
        // A message whose type matches no case changes nothing.
        switch (Hodnota(z, "typ"))
        {
            case "start":
                slozka.Text = Hodnota(z, "slozka");
                if (z.ContainsKey("volne")) misto.Text = Misto(Convert.ToInt64(z["volne"]), Convert.ToInt64(z["potreba"]));
                break;
            case "stav":
                string faze = Hodnota(z, "faze");
                // An explicit "text" wins; otherwise known phases get a sentence, and any other
                // phase name is shown as it is.
                stav.Text = z.ContainsKey("text") ? Hodnota(z, "text") : faze == "pripraveno" ? "Svět je připravený – můžeš hrát." :
                    faze == "hra-bezi" ? "Hra běží." : faze == "vyber" ? "Vyber složku, kam se hra nainstaluje." : faze;
                hrat.Enabled = faze == "pripraveno";
                pozastavit.Visible = faze == "stahuje";
                pokracovat.Visible = faze == "pauza";
                panelSlozky.Visible = faze == "vyber";
                break;
            case "prubeh":
                long hotovo = Convert.ToInt64(z["hotovo"]), celkem = Convert.ToInt64(z["celkem"]), rychlost = Convert.ToInt64(z["rychlost"]);
                // Example: hotovo 150, celkem 600 gives 150 × 1000 / 600 = 250, a quarter of the
                // bar; the result is clamped to 0–1000, and a total of 0 shows an empty bar.
                prubeh.Value = celkem > 0 ? (int)Math.Max(0, Math.Min(1000, hotovo * 1000 / celkem)) : 0;
                // Speed is added only when positive, and the file name only when the message
                // carries one.
                prubehText.Text = Velikost(hotovo) + " z " + Velikost(celkem) + (rychlost > 0 ? ", " + Velikost(rychlost) + "/s" : "")
                    + (z.ContainsKey("soubor") ? " – " + Hodnota(z, "soubor") : "");
                break;
            case "info":
                server.Text = (bool)z["server"] ? "Server: online" : "Server: nedostupný";
                // A message without "online" clears the player count.
                hraci.Text = z.ContainsKey("online") ? "Hráčů ve hře: " + z["online"] : "";
                break;
            case "novinky":
                var text = new System.Text.StringBuilder();
                // Items that are not dictionaries read as empty fields through Hodnota; an empty
                // list falls back to the "not available" text.
                foreach (object o in (System.Collections.IEnumerable)z["polozky"])
                {
                    var n = o as IDictionary<string, object>;
                    text.Append(Hodnota(n, "datum")).Append("  ").Append(Hodnota(n, "titulek")).Append("\r\n").Append(Hodnota(n, "text")).Append("\r\n\r\n");
                }
                novinky.Text = text.Length > 0 ? text.ToString() : "Novinky teď nejsou k dispozici.";
                break;
            case "listek":
                listek.Text = Hodnota(z, "text");
                // Only the sound name "chyba" plays anything.
                if (Hodnota(z, "zvuk") == "chyba") System.Media.SystemSounds.Hand.Play();
                break;
            case "ucet":
                bool prihlasen = (bool)z["prihlasen"];
                panelUctu.Visible = prihlasen;
                panelPrihlaseni.Visible = !prihlasen;
                // A message without "chyba" clears any earlier error text.
                chyba.Text = Hodnota(z, "chyba");
                // Zpráva bez postav (nové přihlášení před hrou) nechá ty, které už okno ukazuje
                if (!prihlasen) postavy = "";
                else if (z.ContainsKey("postavy")) postavy = string.Join("\r\n", ((System.Collections.IEnumerable)z["postavy"]).Cast<object>().Select(p => Hodnota(p as IDictionary<string, object>, "jmeno")));
                // The "Postavy" block is added only when the kept list is not empty.
                ucet.Text = "Přihlášen: " + Hodnota(z, "jmeno") + (postavy != "" ? "\r\n\r\nPostavy:\r\n" + postavy : "");
                break;
            case "hudba":
                // The old track is closed first, so the alias "hudba" can be opened again for the
                // new file; the url is taken relative to the launcher's directory.
                Mci("close hudba");
                Mci("open \"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), Hodnota(z, "url")) + "\" type mpegvideo alias hudba");
                Mci("play hudba");
                // MCI volume runs 0–1000, so a cap of 0.3 sets 300.
                Mci("setaudio hudba volume to " + (int)(strop * 1000));
                break;
            case "relace":
                // An empty token means the game session ended, so the cap goes back to 1; a token
                // without "strop" keeps the previous cap.
                if (Hodnota(z, "token") == "") strop = 1;
                else if (z.ContainsKey("strop")) strop = Convert.ToDouble(z["strop"]);
                // Applies the cap at once to the track already playing.
                Mci("setaudio hudba volume to " + (int)(strop * 1000));
                break;
        }
    }
}
}
