// TEMPORARY STUB (issue 4) — replaced by the real Echeances.cs
namespace DeclarationDGI;
public class Echeance { public Contribuable Societe { get; set; } = null!; public string Code { get; set; } = ""; public string Periode { get; set; } = ""; public DateTime Date { get; set; } public string Libelle { get; set; } = ""; public string Etat { get; set; } = ""; }
public static class Echeances
{
    public static readonly string[] Mois = { "Janvier", "Février", "Mars", "Avril", "Mai", "Juin", "Juillet", "Août", "Septembre", "Octobre", "Novembre", "Décembre" };
    public static int AnneeFiscale(string periode) => periode.Length >= 4 && int.TryParse(periode.Substring(periode.Length - 4), out var a) ? a : 0;
    public static string LibellePeriode(string periode) => periode.Length == 7 && int.TryParse(periode.Substring(0, 2), out var m) && m is >= 1 and <= 12 ? Mois[m - 1] + " " + periode.Substring(3) : periode.Replace('/', ' ');
    public static (Color fond, Color couleur) CouleursEtat(string etat) => (Color.White, Color.Black);
    public static List<Echeance> Calculer(DonneesApp data, DateTime aujourdhui) => new();
}
public class EcheancesPage : Page { public EcheancesPage(MainForm app) : base(app) { } }
