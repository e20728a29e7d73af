/*
 * Entry point of the launcher. It first deletes any leftover ".stary" copy of its own executable,
 * then chooses a mode from the arguments: a console download test, uninstall, or the normal
 * window. Uninstall reads the game folder from the registry before deleting that key, then removes
 * shortcuts, registry entries, saved data and as much of the folder as Windows allows.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Elroro
{
static class Program
{
    // Vlastní data spouštěče (uložený účet)
    public static string DataDir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELRORO"); } }

    [STAThread]
    public static void Main(string[] args)
    {
        // Po aktualizaci spouštěče zbyde jeho stará verze vedle
        try { System.IO.File.Delete(Application.ExecutablePath + ".stary"); } catch { }
        // Needs exactly two arguments; the second goes to the download test and no window is
        // shown.
        if (args.Length == 2 && args[0] == "--test-stahovani")
        {
            // Sends Motor's log to standard output so the test can be followed in a console.
            Motor.Log = new System.IO.StreamWriter(Console.OpenStandardOutput());
            new Motor(null).TestStahovani(args[1]);
            return;
        }
        if (args.Length == 1 && args[0] == "--odinstalovat") { Odinstaluj(); return; }
        Application.EnableVisualStyles();
        Application.Run(new Okno());
    }

    // Spustí spouštěč z jiné složky; volající pak skončí
    public static void Restartuj(string exe, string slozka)
    { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = slozka, UseShellExecute = false }); }

    // Odinstalace z Ovládacích panelů: zástupci, registr, uložený účet a složka hry
    static void Odinstaluj()
    {
        string slozka;
        // Read before the key is deleted below; a missing key or non-string value leaves null.
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\ELRORO")) slozka = k == null ? null : k.GetValue("Slozka") as string;
        if (MessageBox.Show("Odinstalovat ELRORO?\n\nSmaže se složka hry " + (slozka ?? "(neznámá)") + ", zástupci a uložený účet.", "ELRORO",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        foreach (var misto in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            try { System.IO.File.Delete(System.IO.Path.Combine(Environment.GetFolderPath(misto), "ELRORO.lnk")); } catch { }
        // Passing false means a missing key throws no exception.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ELRORO", false);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\ELRORO", false);
        try { System.IO.Directory.Delete(DataDir, true); } catch { }
        // Co systém pustí: běžící spouštěč ve složce může zůstat
        if (slozka != null && System.IO.Directory.Exists(slozka))
        {
            // Files go first because non-recursive Directory.Delete removes only empty
            // directories.
            foreach (string f in System.IO.Directory.GetFiles(slozka, "*", System.IO.SearchOption.AllDirectories))
                try { System.IO.File.Delete(f); } catch { }
            // Longest paths first puts deeper folders first, e.g. a\b\c before a\b, with the root
            // last.
            foreach (string d in System.IO.Directory.GetDirectories(slozka, "*", System.IO.SearchOption.AllDirectories).OrderByDescending(x => x.Length).Concat(new[] { slozka }))
                try { System.IO.Directory.Delete(d); } catch { }
        }
        // The folder still exists if some file was locked, such as the running launcher.
        MessageBox.Show(slozka != null && System.IO.Directory.Exists(slozka) ? "ELRORO je odinstalované. Zbytek složky " + slozka + " smaž ručně." : "ELRORO je odinstalované.", "ELRORO");
    }
}
}
