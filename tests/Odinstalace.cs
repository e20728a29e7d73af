/*
 * xUnit tests for uninstalling through the "--odinstalovat" argument and for the launcher moving
 * itself into the game folder. Odinstaluj runs Program.Main on the test thread and answers every
 * modal dialog with a fixed result. The collection "spoustec" makes these tests run one after
 * another with the others, since they share the registry and the stub server.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Elroro
{
// Odinstalace (IxdeMex.exe --odinstalovat) a přestěhování spouštěče do složky hry
[Collection("spoustec")]
public class Odinstalace : Pomoc
{
    // Na každý dotaz odpoví, jak by klikl hráč
    static void Odinstaluj(DialogResult odpoved)
    {
        // A WinForms timer ticks on this thread's message loop, which the modal dialogs pump.
        // Every 200 ms it gives each open modal form the chosen DialogResult, which closes it.
        using (var casovac = new Timer { Interval = 200 })
        {
            casovac.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = odpoved; };
            casovac.Start();
            Program.Main(new[] { "--odinstalovat" });
        }
    }

    [Fact]
    public void Po_Ano_zmizi_co_spoustec_dal_do_systemu_po_Ne_nic()
    {
        var motor = new Motor(null);
        motor.PotvrdSlozku(Slozka);
        // Reads the Motor's private flag "synchronizuje" by reflection; the test waits until it
        // turns false before creating the traces.
        var bezi = typeof(Motor).GetField("synchronizuje", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        Cekej(() => !(bool)bezi.GetValue(motor), "instalace");
        // Zástupce dělá jen Windows (WScript.Shell); tady ho položí test
        string zastupce = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ELRORO.lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(zastupce));
        File.WriteAllText(zastupce, "");
        Directory.CreateDirectory(Program.DataDir);
        File.WriteAllText(Path.Combine(Program.DataDir, "ucet.dat"), "");
        // Five traces of the install: shortcut, saved account, game folder and two registry keys.
        // After No all must remain, and after Yes all must be gone.
        Func<bool>[] stopy =
        {
            () => File.Exists(zastupce), () => File.Exists(Path.Combine(Program.DataDir, "ucet.dat")), () => Directory.Exists(Slozka),
            () => Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\ELRORO") != null,
            () => Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ELRORO") != null
        };
        Odinstaluj(DialogResult.No);
        Assert.All(stopy, s => Assert.True(s()));
        Odinstaluj(DialogResult.Yes);
        Assert.All(stopy, s => Assert.False(s()));
    }

    [Fact]
    public void Spoustec_mimo_hotovou_slozku_spusti_ten_v_ni_a_skonci()
    {
        new Motor(null).TestStahovani(Slozka);
        string vSlozce = Path.Combine(Slozka, "IxdeMex.exe");
        File.Copy(typeof(Motor).Assembly.Location, vSlozce);
        // Spouštěč po startu maže starou verzi vedle sebe: tím se pozná, že běží ten ve složce
        File.WriteAllText(vSlozce + ".stary", "");
        DoRegistru(Slozka);
        // The launcher is started from its build location, outside the folder, and must exit
        // within 60 seconds.
        using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(typeof(Motor).Assembly.Location) { UseShellExecute = false }))
            Assert.True(p.WaitForExit(60000), "spouštěč mimo složku neskončil");
        try { Cekej(() => !File.Exists(vSlozce + ".stary"), "spouštěč ve složce hry"); }
        finally { System.Diagnostics.Process.Start("pkill", "-f " + vSlozce).WaitForExit(); }
    }
}
}
