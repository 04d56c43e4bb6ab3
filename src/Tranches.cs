namespace DeclarationDGI;

/// <summary>G12 fractionnée : une tranche de paiement (50 % / 25 % / 25 % de l'IFU).</summary>
public record TranchePaiement(int Numero, string Libelle, decimal Montant, bool Payee);

public static class Tranches
{
    /// <summary>Tranches de paiement d'une G12 fractionnée ; null si non applicable
    /// (autre que G12, sans fractionnement ou total nul).</summary>
    public static List<TranchePaiement>? De(DonneesApp data, Declaration d)
    {
        if (d.Code != "G12" || !d.Fractionne || d.Total <= 0) return null;
        var regles = data.ReglesDe(d);
        var plan = Calcul.Echeancier(d.Total, Calcul.MinimumApplicable(d.Lignes, regles, d.Regime), true);
        // Anything other than a three-instalment plan is treated as not split.
        if (plan.Count < 3) return null;
        // A paid status marks every instalment paid. Otherwise bit i of TranchesPayees marks
        // instalment i + 1.
        bool tout = d.Statut == "Payée";
        return plan.Select((e, i) => new TranchePaiement(i + 1, e.Libelle, e.Montant,
            tout || (d.TranchesPayees & (1 << i)) != 0)).ToList();
    }

    /// <summary>Montant restant dû d'une déclaration : les tranches fractionnées non payées.</summary>
    public static decimal Reste(DonneesApp data, Declaration d)
    {
        // Drafts and fully paid declarations owe nothing.
        if (d.Statut == "Brouillon" || d.Statut == "Payée" || d.Total <= 0)
            return 0;
        var t = De(data, d);
        // Declarations that aren't split owe their full total until paid.
        return t == null ? d.Total : t.Where(x => !x.Payee).Sum(x => x.Montant);
    }
}
