using System.Globalization;

namespace DeclarationDGI;

/// <summary>Écriture en toutes lettres d'un montant (dinars et centimes).</summary>
public static class Lettres
{
    /// <summary>Premiere en majuscule + dinars + centimes si non nuls. Delegue au modele arabe si la locale est arabophone.</summary>
    public static string Montant(decimal v)
    {
        if (Loc.Ar) return LettresAr.Montant(v);

        // The sign is dropped, and decimal.Round rounds half to even, so 12.345 gives 12.34 and
        // 12.355 gives 12.36.
        v = decimal.Round(Math.Abs(v), 2);
        long dinars = (long)Math.Floor(v);
        // After rounding, the fraction times 100 is already whole: 12.34 gives 12 dinars and 34
        // centimes.
        int centimes = (int)Math.Round((v - dinars) * 100);

        string s = Nombre(dinars);
        // The currency word is added only when centimes follow, so 12.00 reads just "Douze".
        if (centimes > 0) s += " dinars et " + Nombre(centimes) + " centimes";
        return char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..];
    }

    private static readonly string[] Petits =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "onze", "douze",
        "treize", "quatorze", "quinze", "seize"
    };

    public static string Nombre(long n)
    {
        if (n == 0) return "zéro";
        if (n >= 1_000_000_000_000L) return n.ToString(CultureInfo.InvariantCulture); // au-delà du billion : chiffres
        var parties = new List<string>();
        // The number is split into three-digit groups: 2 305 001 gives ms 2, mille 305, unites 1.
        long mds = n / 1_000_000_000L, ms = (n / 1_000_000L) % 1000, mille = (n / 1000L) % 1000, unites = n % 1000;
        if (mds > 0) parties.Add(Moins1000((int)mds, true) + (mds > 1 ? " milliards" : " milliard"));
        if (ms > 0) parties.Add(Moins1000((int)ms, true) + (ms > 1 ? " millions" : " million"));
        // Mille never changes form and is never preceded by "un". Passing final false keeps "deux
        // cent mille" and "quatre-vingt mille" without an s.
        if (mille > 0) parties.Add(mille == 1 ? "mille" : Moins1000((int)mille, false) + " mille");
        if (unites > 0) parties.Add(Moins1000((int)unites, true));
        return string.Join(" ", parties);
    }

    // n : 1..999 — « cent » prend un s quand il multiplie et qu'aucun complément ne suit
    private static string Moins1000(int n, bool final)
    {
        int c = n / 100, r = n % 100;
        string s = "";
        if (c > 0) s = (c == 1 ? "cent" : Petits[c] + " cent") + (c > 1 && r == 0 && final ? "s" : "");
        if (r > 0) s += (s.Length > 0 ? " " : "") + Moins100(r, final);
        return s;
    }

    private static string Moins100(int n, bool final)
    {
        if (n < 17) return Petits[n];
        if (n < 20) return "dix-" + Petits[n - 10];
        int d = n / 10, u = n % 10;
        string[] dizParts = { "", "", "vingt", "trente", "quarante", "cinquante", "soixante" };
        if (d <= 6)
        {
            if (u == 1) return dizParts[d] + " et un";
            return u == 0 ? dizParts[d] : dizParts[d] + "-" + Petits[u];
        }
        // 70 to 79 reuse the words for 10 to 19: 72 gives "soixante-douze", and only 71 takes
        // "et".
        if (d == 7) return n == 71 ? "soixante et onze" : "soixante-" + Moins100(n - 60, final);
        // quatre-vingts : le s seulement sans complément et en fin de nombre
        if (n == 80) return "quatre-vingt" + (final ? "s" : "");
        return "quatre-vingt-" + Moins100(n - 80, final);
    }
}
