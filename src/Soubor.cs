namespace Elroro
{
// Jeden soubor světa podle seznamu soubory.txt
class Soubor
{
    public string Cesta, Url, Hash;
    public long Velikost;

    // Řádek evidence: hash i cesta, takže změna obsahu při stejné velikosti se pozná
    public string Klic { get { return Hash + "  " + Cesta; } }
}
}
