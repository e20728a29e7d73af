// NÁHRADA herního klienta Wow.exe, který tu mít nejde: vypíše účet, který pro něj spouštěč nechal
// v Interface/GlueXML/ElroroLogin.lua (escapy \ddd jsou bajty UTF-8), a po pár sekundách skončí.
using System;
using System.Linq;

namespace Elroro
{
class Wow
{
    static void Main()
    {
        string soubor = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Interface", "GlueXML", "ElroroLogin.lua");
        var m = System.Text.RegularExpressions.Regex.Match(System.IO.File.Exists(soubor) ? System.IO.File.ReadAllText(soubor) : "", "ucet = \"((?:\\\\\\d{3})*)\"");
        string ucet = m.Success ? System.Text.Encoding.UTF8.GetString(m.Groups[1].Value.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToArray()) : "(bez přihlášení)";
        Console.WriteLine("Wow (náhrada klienta): přihlašuji účet " + ucet);
        System.Threading.Thread.Sleep(5000);
        Console.WriteLine("Wow (náhrada klienta): konec hry");
    }
}
}
