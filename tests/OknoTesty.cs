/*
 * UI tests that open a real Okno with its own Motor against the stub server and drive it like a
 * player, through the Pomoc helpers that run every read and click on the window's thread. They
 * cover first install, pausing a download, checking files, login and logout, starting the game
 * client, and the server, news, music and ticket displays.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Elroro
{
// Úlohy, které začínají v okně: okno a Motor spojené jako v programu, proti náhradnímu serveru
[Collection("spoustec")]
public class OknoTesty : Pomoc
{
    /// <summary>
    /// Clicks an item under the first top-level menu, found by its Name.
    /// </summary>
    static void Menu(Okno o, string nazev)
    { V(o, () => { ((ToolStripMenuItem)o.MainMenuStrip.Items[0]).DropDownItems[nazev].PerformClick(); return 0; }); }

    static void Prihlas(Okno o, string jmeno, string heslo, bool zapamatovat)
    {
        Napis(o, "jmeno", jmeno);
        Napis(o, "heslo", heslo);
        V(o, () => ((CheckBox)Prvek(o, "zapamatovat")).Checked = zapamatovat);
        Klikni(o, "prihlasit");
    }

    [Fact]
    public void Prvni_start_nabidne_slozku_a_instalace_do_ni_stahne_svet()
    {
        Okno o = Otevri();
        Cekej(() => Viditelny(o, "panelSlozky"), "výběr složky");
        // On a first start, the folder field must offer this default path.
        Assert.Equal(@"C:\Games\ELRORO", Text(o, "slozka"));
        Assert.StartsWith("Volné místo: ", Text(o, "misto"));
        Napis(o, "slozka", Slozka);
        Klikni(o, "instalovat");
        Cekej(() => File.Exists(Path.Combine(Slozka, "elroro-verze.txt")), "stažený svět");
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\ELRORO")) Assert.Equal(Slozka, k.GetValue("Slozka"));
        // The installer copies the running launcher executable byte for byte into the folder.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Path.Combine(Slozka, "IxdeMex.exe")));
        Assert.True(File.Exists(Path.Combine(Slozka, "Wow.exe")));
        // Hotový svět se spouštěčem: ten se do něj přestěhuje a toto okno skončí
        Cekej(() => o.IsDisposed, "přesun do složky hry");
    }

    [Fact]
    public void Pauza_zastavi_stahovani_a_Pokracovat_ho_dokonci()
    {
        // Velký soubor jako první v seznamu
        string velky = Path.Combine(Svet, "Data", "0velky.MPQ");
        // SetLength makes a 200 MiB file (200 << 20 = 209715200 bytes), large enough that the
        // download can be paused midway; finally removes it so the shared world copy stays
        // unchanged for later tests.
        using (var f = File.Create(velky)) f.SetLength(200 << 20);
        try
        {
            DoRegistru(Slozka);
            Okno o = Otevri();
            // Waits until a partial file exists in the temporary download folder and the Pause
            // button is shown.
            Cekej(() => Directory.Exists(Path.Combine(Slozka, ".elroro-stahovani")) && Directory.GetFiles(Path.Combine(Slozka, ".elroro-stahovani")).Any() && Viditelny(o, "pozastavit"), "stahování");
            Klikni(o, "pozastavit");
            Cekej(() => Viditelny(o, "pokracovat"), "pauza");
            // Gives writes still in flight time to settle before the partial size is measured.
            System.Threading.Thread.Sleep(500);
            long kus = Directory.GetFiles(Path.Combine(Slozka, ".elroro-stahovani")).Sum(x => new FileInfo(x).Length);
            // A size above 0 and below the full size shows the download stopped inside the file.
            Assert.InRange(kus, 1, (200 << 20) - 1);
            Assert.False(File.Exists(Path.Combine(Slozka, "Data", "0velky.MPQ")));
            Klikni(o, "pokracovat");
            Cekej(() => V(o, () => Prvek(o, "hrat").Enabled), "dokončené stahování");
            Assert.Equal(200 << 20, new FileInfo(Path.Combine(Slozka, "Data", "0velky.MPQ")).Length);
        }
        finally { File.Delete(velky); }
    }

    [Fact]
    public void Zkontrolovat_soubory_stahne_znovu_soubor_zmeneny_na_disku()
    {
        new Motor(null).TestStahovani(Slozka);
        DoRegistru(Slozka);
        // Replacing '1' with '0' keeps the file length the same, so only a content hash, as in
        // Soubor.Klic, can detect the change.
        string wtf = Path.Combine(Slozka, "WTF", "Config.wtf"), puvodni = File.ReadAllText(wtf);
        Okno o = Otevri();
        Cekej(() => V(o, () => Prvek(o, "hrat").Enabled), "připravený svět");
        File.WriteAllText(wtf, puvodni.Replace('1', '0'));
        Menu(o, "kontrola");
        Cekej(() => File.ReadAllText(wtf) == puvodni, "opravený soubor");
        Cekej(() => V(o, () => Prvek(o, "hrat").Enabled), "připravený svět");
        Zavri(o);

        // Verzi světa nejde zapsat: okno chybu ukáže a běží dál
        File.Delete(Path.Combine(Slozka, "elroro-verze.txt"));
        // A directory with the version file's name makes writing that file fail.
        Directory.CreateDirectory(Path.Combine(Slozka, "elroro-verze.txt"));
        o = Otevri();
        Cekej(() => Text(o, "stav").StartsWith("Aktualizace se nepovedla: "), "ohlášená chyba");
    }

    [Fact]
    public void Prihlaseni_spatne_heslo_ucet_s_postavami_zapamatovani_a_odhlaseni()
    {
        Okno o = Otevri();
        // The wrong password comes first, so the error label must show the server's message.
        Prihlas(o, "tester", "spatne", true);
        Cekej(() => Text(o, "chyba") == "Jméno nebo heslo nesedí.", "hláška serveru");
        Prihlas(o, "tester", "heslo123", true);
        Cekej(() => Text(o, "listek").StartsWith("Přihlášeno jako TESTER"), "přihlášení");
        Assert.Contains("Aragorn", Text(o, "ucet"));
        Assert.True(Viditelny(o, "panelUctu"));
        Zavri(o);

        o = Otevri();
        // A fresh window must come up already logged in from the remembered account.
        Cekej(() => Viditelny(o, "panelUctu") && Text(o, "ucet").Contains("TESTER"), "uložený účet");
        Klikni(o, "odhlasit");
        Cekej(() => Viditelny(o, "panelPrihlaseni"), "odhlášení");
        // Logging out deletes the saved account file.
        Assert.False(File.Exists(Path.Combine(Program.DataDir, "ucet.dat")));
    }

    [Fact]
    public void Hrat_chce_prihlaseni_pak_pripravi_hru_a_spusti_klienta()
    {
        new Motor(null).TestStahovani(Slozka);
        DoRegistru(Slozka);
        Directory.CreateDirectory(Path.Combine(Slozka, "Cache", "WDB"));
        Okno o = Otevri();
        // Reads the private music cap by reflection, on the window thread.
        Func<double> strop = () => V(o, () => (double)typeof(Okno).GetField("strop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o));
        Cekej(() => V(o, () => Prvek(o, "hrat").Enabled), "připravený svět");
        Klikni(o, "hrat");
        Cekej(() => Text(o, "listek") == "Nejdřív se přihlas herním účtem.", "výzva k přihlášení");

        // A non-ASCII name checks that the server's upper-case form ŽOFIE reaches the window.
        Prihlas(o, "žofie", "kočka", false);
        Cekej(() => Text(o, "ucet").Contains("ŽOFIE"), "přihlášení");
        Cekej(() => V(o, () => Prvek(o, "hrat").Enabled), "připravený svět");
        Klikni(o, "hrat");
        // Config.wtf světa: hlavní hlasitost 0,5 × hudba 0,6
        Cekej(() => Math.Abs(strop() - 0.3) < 1e-9, "relace se stropem hudby");
        // The login file must hold the account name as one backslash and three decimal digits per
        // UTF-8 byte, the format the Wow stub decodes.
        Assert.Contains("ucet = \"" + string.Concat(System.Text.Encoding.UTF8.GetBytes("ŽOFIE").Select(b => "\\" + b.ToString("000"))) + "\"",
            File.ReadAllText(Path.Combine(Slozka, "Interface", "GlueXML", "ElroroLogin.lua")));
        Assert.StartsWith("-- ", File.ReadAllText(Path.Combine(Slozka, "Interface", "GlueXML", "ElroroStats.lua")));
        // The client cache folder is removed before the game starts.
        Assert.False(Directory.Exists(Path.Combine(Slozka, "Cache")));
        Cekej(() => !V(o, () => o.Visible), "schované okno");
        // Klient skončí sám: okno se vrátí a strop zmizí
        Cekej(() => V(o, () => o.Visible) && strop() == 1, "konec hry");
        // The character list from login is still shown after the game ends.
        Assert.Contains("Žofka", Text(o, "ucet"));

        // Pozastavené stahování a pak Hrát s chybějícím souborem: stáhne ho a hru spustí
        var motor = (Motor)typeof(Okno).GetField("motor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);
        // Drives the Motor directly: pauses, removes a world file, then presses Play without
        // hiding the window.
        motor.Pauza(true);
        File.Delete(Path.Combine(Slozka, "WTF", "Config.wtf"));
        motor.Hrat(false);
        Cekej(() => Math.Abs(strop() - 0.3) < 1e-9, "doplněný svět a spuštěná hra");
    }

    [Fact]
    public void Okno_ukazuje_stav_serveru_hrace_novinky_hudbu_a_listek()
    {
        // With the shared server stopped, the window must report it offline and show the fallback
        // news text.
        BezServeru(() =>
        {
            Okno bez = Otevri();
            Cekej(() => Text(bez, "server") == "Server: nedostupný", "server offline");
            Cekej(() => Text(bez, "novinky") == "Novinky teď nejsou k dispozici.", "žádné novinky");
            Zavri(bez);
        });
        Okno o = Otevri();
        Cekej(() => Text(o, "server") == "Server: online", "server online");
        Assert.StartsWith("Hráčů ve hře: ", Text(o, "hraci"));
        Cekej(() => Text(o, "novinky").Contains("Zimní slunovrat v Azerothu"), "novinky");
        // Bez winmm hudba tiše nehraje, okno jede dál
        o.Posli(Okno.Zprava("hudba", "url", "hudba/muz-intro-navrat.mp3"));
        // The sound name "chyba" also plays the error sound.
        o.Posli(Okno.Zprava("listek", "text", "Zkouška lístku", "zvuk", "chyba"));
        Cekej(() => Text(o, "listek") == "Zkouška lístku", "lístek");
    }
}
}
