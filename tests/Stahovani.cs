/*
 * xUnit tests that run the launcher's `--test-stahovani` mode against a served world and check the
 * game folder and the printed output. Spoustec takes a server address, the flag and a target
 * folder, and returns the output. Svet is the source world and Slozka the install folder. One test
 * uses its own HttpListener with hand-written list lines. Another drives Motor directly and calls
 * its private Hlidej by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Elroro
{
// Stahování světa tak, jak ho spouští IxdeMex.exe --test-stahovani
[Collection("spoustec")]
public class Stahovani : Pomoc
{
    [Fact]
    public void Stahne_cely_svet_a_pak_jen_zmeneny_soubor()
    {
        string vystup = Spoustec(Adresa, "--test-stahovani", Slozka);
        // Besides the game files, the two elroro marker files must exist; the output is appended
        // to each message to help diagnose failures.
        foreach (string f in new[] { "Wow.exe", "Data/elroro.MPQ", "WTF/Config.wtf", "elroro-nainstalovano.txt", "elroro-verze.txt" })
            Assert.True(File.Exists(Path.Combine(Slozka, f)), f + "\n" + vystup);
        Assert.Contains("\"faze\":\"pripraveno\"", vystup);

        // Stejná velikost, jiný obsah: pozná se podle hashe v evidenci
        File.WriteAllText(Path.Combine(Svet, "Data", "csCZ.MPQ"), File.ReadAllText(Path.Combine(Svet, "Data", "csCZ.MPQ")).ToUpperInvariant());
        vystup = Spoustec(Adresa, "--test-stahovani", Slozka);
        Assert.Contains("Ověřuji Data/csCZ.MPQ", vystup);
        // Only the changed file is re-verified; Wow.exe, unchanged in the evidence, is skipped.
        Assert.DoesNotContain("Ověřuji Wow.exe", vystup);
        Assert.Equal(File.ReadAllText(Path.Combine(Svet, "Data", "csCZ.MPQ")), File.ReadAllText(Path.Combine(Slozka, "Data", "csCZ.MPQ")));
    }

    [Fact]
    public void Poskozene_stazeni_neprojde_hashem_a_stahne_se_znovu()
    {
        // A list line is tab-separated as path, name, size, hash, so radek[2] is the size and
        // radek[3] names the partial download.
        string[] radek = Stahni(Adresa + "/klient/soubory.txt").Split('\n').First(r => r.StartsWith("WTF/Config.wtf")).Split('\t');
        Directory.CreateDirectory(Path.Combine(Slozka, ".elroro-stahovani"));
        // A partial file of the right length filled with 'x' fails the hash check, so the launcher
        // must retry.
        File.WriteAllText(Path.Combine(Slozka, ".elroro-stahovani", radek[3] + ".part"), new string('x', int.Parse(radek[2])));
        string vystup = Spoustec(Adresa, "--test-stahovani", Slozka);
        Assert.Contains("zkouším znovu (1)", vystup);
        Assert.Equal(File.ReadAllText(Path.Combine(Svet, "WTF", "Config.wtf")), File.ReadAllText(Path.Combine(Slozka, "WTF", "Config.wtf")));
    }

    [Fact]
    public void Radek_seznamu_s_cestou_ven_ze_slozky_se_nestahuje()
    {
        // Podvržený server: v seznamu jeden soubor uvnitř složky hry a jeden mimo ni
        string hash;
        // This is the lowercase hex SHA-256 of the UTF-8 bytes of "svet", matching both 4-byte
        // bodies served below.
        using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("svet"))).Replace("-", "").ToLowerInvariant();
        var odpovedi = new Dictionary<string, string>
        {
            { "/klient/verze.txt", "v1\nkompletni\n8" },
            { "/klient/soubory.txt", "../venku.txt\tvenku.txt\t4\t" + hash + "\nuvnitr.txt\tuvnitr.txt\t4\t" + hash },
            { "/klient/ELRORO-WOW/venku.txt", "svet" }, { "/klient/ELRORO-WOW/uvnitr.txt", "svet" }
        };
        string adresa = "http://127.0.0.1:" + VolnyPort();
        var http = new System.Net.HttpListener();
        http.Prefixes.Add(adresa + "/");
        http.Start();
        new System.Threading.Thread(() =>
        {
            while (http.IsListening)
            {
                var c = http.GetContext();
                string text;
                // An unknown path gets 404 with an empty body, since text stays null.
                if (!odpovedi.TryGetValue(c.Request.Url.AbsolutePath, out text)) c.Response.StatusCode = 404;
                byte[] b = System.Text.Encoding.UTF8.GetBytes(text ?? "");
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        // finally stops the listener even when the launcher run throws.
        try { Spoustec(adresa, "--test-stahovani", Path.Combine(Slozka, "hra")); }
        finally { http.Stop(); }
        Assert.True(File.Exists(Path.Combine(Slozka, "hra", "uvnitr.txt")));
        Assert.False(File.Exists(Path.Combine(Slozka, "venku.txt")));
    }

    [Fact]
    public void Svet_ktery_se_jeste_nahrava_konci_cekanim_na_server()
    {
        string vystup = null;
        // The output is captured through the closure so it can be asserted after SeServerem
        // returns.
        SeServerem(Svet, "--nahrava", adresa => vystup = Spoustec(adresa, "--test-stahovani", Slozka));
        Assert.Contains("\"faze\":\"ceka-na-server\"", vystup);
        // Files already published are downloaded before the launcher starts waiting.
        Assert.True(File.Exists(Path.Combine(Slozka, "Wow.exe")));
    }

    [Fact]
    public void Hlidani_pozna_novou_verzi_na_serveru_a_potichu_aktualizuje()
    {
        var motor = new Motor(null);
        motor.TestStahovani(Slozka);
        string mpq = Path.Combine(Svet, "Data", "elroro.MPQ");
        File.AppendAllText(mpq, "Další díl světa.\n");
        // Totéž, co každou minutu volá časovač z Motor.Start
        typeof(Motor).GetMethod("Hlidej", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(motor, null);
        // Cekej polls because the update runs in the background.
        Cekej(() => File.ReadAllText(Path.Combine(Slozka, "Data", "elroro.MPQ")) == File.ReadAllText(mpq), "tichá aktualizace");
    }
}
}
