/*
 * Spells an amount in Arabic words. Montant rounds the absolute value to two decimals, splits it
 * into dinars and centimes, and spells each with Nombre. Nombre cuts the number into billion,
 * million, thousand and unit groups of three digits, spells each with Groupe or Moins1000, and
 * joins them with " و". Values of a trillion or more come back as digits.
 */
namespace DeclarationDGI;

/// <summary>Écriture en toutes lettres d'un montant en arabe : dinars et centimes (100 سنتيم = دينار).</summary>
public static class LettresAr
{
    /// <summary>Dinars en lettres, suivis des centimes si non nuls.</summary>
    public static string Montant(decimal v)
    {
        v = decimal.Round(Math.Abs(v), 2);
        long dinars = (long)Math.Floor(v);
        // Example: 12.5 gives dinars 12 and centimes 50.
        int centimes = (int)Math.Round((v - dinars) * 100);

        string s = Nombre(dinars);
        // The currency word is added only when there are centimes, so a whole amount is just the
        // spelled number.
        if (centimes > 0) s += " دينار و" + Nombre(centimes) + " سنتيم";
        return s;
    }

    private static readonly string[] Unites =
    {
        "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة",
        "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر",
        "ثمانية عشر", "تسعة عشر"
    };

    private static readonly string[] Dizaines =
    {
        "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"
    };

    private static readonly string[] Centaines =
    {
        "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة"
    };

    public static string Nombre(long n)
    {
        if (n == 0) return "صفر";
        if (n >= 1_000_000_000_000L) return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var parties = new List<string>();
        // Example: 2_345_007 gives ms 2, mille 345 and unites 7.
        long mds = n / 1_000_000_000L, ms = (n / 1_000_000L) % 1000, mille = (n / 1000L) % 1000, unites = n % 1000;
        if (mds > 0) parties.Add(Groupe((int)mds, "مليار", "ملياران", "مليارات", "مليارًا"));
        if (ms > 0) parties.Add(Groupe((int)ms, "مليون", "مليونان", "ملايين", "مليونًا"));
        if (mille > 0) parties.Add(Groupe((int)mille, "ألف", "ألفان", "آلاف", "ألفًا"));
        if (unites > 0) parties.Add(Moins1000((int)unites));
        return string.Join(" و", parties);
    }

    // groupe de milliers : singulier (1), duel (2), pluriel (3–10), accusatif (11+) ; 200 = مائتا
    private static string Groupe(int k, string singulier, string duel, string pluriel, string accusatif)
    {
        if (k == 1) return singulier;
        if (k == 2) return duel;
        // 200 takes a fixed form here, before the remainder checks.
        if (k == 200) return "مائتا " + singulier;
        int r = k % 100;
        // The last two digits pick the word: 13 gives the accusative, 105 the plural, and 100 (r =
        // 0) falls through to the singular.
        if (r >= 3 && r <= 10) return Moins1000(k) + " " + pluriel;
        if (r >= 11) return Moins1000(k) + " " + accusatif;
        return Moins1000(k) + " " + singulier;
    }

    private static string Moins1000(int n)
    {
        int c = n / 100, r = n % 100;
        var p = new List<string>();
        if (c > 0) p.Add(Centaines[c]);
        if (r > 0) p.Add(Moins100(r));
        return string.Join(" و", p);
    }

    private static string Moins100(int n)
    {
        if (n < 20) return Unites[n];
        int d = n / 10, u = n % 10;
        // Units come before tens: 25 gives Unites[5] + " و" + Dizaines[2].
        return u == 0 ? Dizaines[d] : Unites[u] + " و" + Dizaines[d];
    }
}
