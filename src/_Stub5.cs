// TEMPORARY STUB (issue 5) — replaced by the real Geo / Exo
namespace DeclarationDGI
{
    public static class Geo
    {
        public static readonly string[] Wilayas = { }; public static readonly string[] WilayasAr = { };
        public static int CodeWilaya(string fr) => 0;
        public static List<string> Communes(int code) => new();
        public static string EnArabe(string fr, string? wilayaFr) => fr;
        public static Task<bool> AssurerAsync() => Task.FromResult(false);
        public static Task<bool> AssurerArAsync() => Task.FromResult(false);
    }
}
namespace DeclarationDGI.Data
{
    public static class Exo
    {
        public static readonly string[] Codes = { "" }; public static readonly string[] Libelles = { "Aucune" };
        public static string? CaseFormulaire(Contribuable c, int annee) => null;
    }
}
