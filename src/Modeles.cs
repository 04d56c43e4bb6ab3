/*
 * Modeles builds the starting amount lines for the G50, G50 ter, G12 and G12 bis forms and brings
 * stored declarations up to the line layout the rest of the code reads. Calcul turns a line list
 * into a rounded total plus an info message, and for G12 and G12 bis it writes the minimum-tax
 * top-up back into the MIN lines. Lines are identified by their Famille tag ("TVA", "IFU", "MIN",
 * "SAL", "SALI", "IRG") and, for the auto-entrepreneur case, by a label starting with "Auto-".
 * Total can only record the top-up when a MIN line exists, so AssurerLigneMinimum has to run on
 * older declarations first. Echeancier splits a G12 total into payment instalments.
 */
namespace DeclarationDGI;

/// <summary>
/// Modèles de déclaration : lignes initiales et mise à niveau des déclarations existantes.
///   - G12 / G12 bis : lignes IFU par activité, ligne de minimum d'imposition (+ salariés en G12 bis) ;
///   - G50     : TVA (collectée, déductible, crédit reporté) et autres taxes ;
///   - G50 ter : salaires imposables et IRG versé.
/// </summary>
public static class Modeles
{
    public const string LibelleMinimum = "Complément : minimum d'imposition";
    /// <summary>
    /// These four labels become SAL lines, in this order, both in LignesInitiales and in
    /// AssurerLigneMinimum.
    /// </summary>
    public static readonly string[] LibellesSalaires =
    {
        "Nombre de salariés",
        "Montant global brut des salaires versés (année N)",
        "Montant des charges sociales versées (année N)",
        "Montant annuel de l'IRG acquitté (année N)"
    };

    /// <summary>
    /// The method only adds lines and never edits existing ones, so calling it again changes
    /// nothing; null or any other code is left untouched.
    /// </summary>
    public static void AssurerLigneMinimum(Declaration d)
    {
        if (d == null || (d.Code != "G12" && d.Code != "G12 bis"))
        {
            return;
        }
        if (!d.Lignes.Any(x => x.Famille == "MIN"))
            d.Lignes.Add(new LigneMontant { Libelle = LibelleMinimum, Famille = "MIN" });
        if (d.Code == "G12 bis")
        {
            // A single existing SAL line is enough to skip all four, so a partial salary set is
            // not completed.
            if (!d.Lignes.Any(x => x.Famille == "SAL"))
            {
                foreach (var l in LibellesSalaires)
                    d.Lignes.Add(new LigneMontant { Libelle = l, Famille = "SAL" });
            }
        }
    }

    // ----- G50 ter : deux colonnes (salaires imposés + IRG) -----

    public const string FamSalI = "SALI";   // Montant des salaires et rémunérations imposables
    public const string FamIrg  = "IRG";    // Montant IRG/Salaires versé

    /// <summary>
    /// Each call returns a fresh list in the order SALI then IRG; AssurerLignesG50Ter checks that
    /// order and writes to indexes 0 and 1.
    /// </summary>
    public static List<LigneMontant> LignesG50Ter() => new()
    {
        new LigneMontant { Libelle = "Montant des salaires et rémunérations imposables", Famille = FamSalI },
        new LigneMontant { Libelle = "Montant IRG/Salaires versé (barème IRG)", Famille = FamIrg }
    };

    /// <summary>Migration : déclarations G50 ter existantes vers les deux colonnes.</summary>
    public static void AssurerLignesG50Ter(Declaration d)
    {
        if (d == null || d.Code != "G50 ter")
        {
            return;
        }
        // Exactly two lines, SALI then IRG, means the declaration already has the current layout.
        if (d.Lignes.Count == 2 && d.Lignes[0].Famille == FamSalI && d.Lignes[1].Famille == FamIrg)
        {
            return;
        }
        var nouvelles = LignesG50Ter();
        // When no IRG line exists, every line's amount counts as IRG; for example, untagged lines
        // of 3000 and 2000 give IRG 5000 and salaries 0.
        decimal irg = d.Lignes.Any(x => x.Famille == FamIrg) ? SommeFamille(d, FamIrg)
            : d.Lignes.Sum(x => x.Montant);
        nouvelles[0].Montant = SommeFamille(d, FamSalI);
        nouvelles[1].Montant = irg;
        // The old list is replaced as a whole, so only the two sums survive and the other fields
        // of the old lines are dropped.
        d.Lignes = nouvelles;
    }

    /// <summary>
    /// Returns 0 when no line has that family.
    /// </summary>
    private static decimal SommeFamille(Declaration d, string famille)
        => d.Lignes.Where(x => x.Famille == famille).Sum(x => x.Montant);

    /// <summary>Trimestre civil rattaché à une période (« T1/2026 », « MAI », « ANN »…) ; 0 si non déterminé.</summary>
    public static int Trimestre(string periode)
    {
        // "T3/2026" splits into "T3" and "2026" and yields 3; "MAI", "T5/2026" and null all yield
        // 0.
        var p = (periode ?? "").Split('/');
        return p.Length == 2 && p[0].StartsWith("T") && int.TryParse(p[0].AsSpan(1), out var t) && t is >= 1 and <= 4
            ? t : 0;
    }

    /// <summary>G50 ter de l'année pour une société — un seul dépôt par trimestre (le plus récent).</summary>
    public static List<Declaration> G50TerDeLAnnee(DonneesApp data, Guid societeId, int annee) =>
        data.Declarations
            .Where(x => x.Code == "G50 ter" && x.SocieteId == societeId
                        && Echeances.AnneeFiscale(x.Periode) == annee && Trimestre(x.Periode) > 0)
            .GroupBy(x => Trimestre(x.Periode))
            .Select(g => g.OrderByDescending(x => x.DateCreation).First())
            .OrderBy(x => Trimestre(x.Periode))
            .ToList();

    /// <summary>Cumul des montants IRG versés par les G50 ter d'une année.</summary>
    public static decimal CumulIrg(IEnumerable<Declaration> g50ter)
        => g50ter.Sum(d => SommeFamille(d, FamIrg));

    /// <summary>Lit les deux colonnes d'une déclaration G50 ter (salaires imposés, IRG versé).</summary>
    public static (decimal Salaires, decimal Irg) MontantsG50Ter(Declaration d)
        => (SommeFamille(d, FamSalI), SommeFamille(d, FamIrg));

    /// <summary>
    /// G50 and G50 ter get fixed lists whatever the regime; every other code, unknown ones
    /// included, gets the IFU layout.
    /// </summary>
    public static List<LigneMontant> LignesInitiales(string code, Parametres p,
        Regime regime = Regime.Forfaitaire)
    {
        switch (code)
        {
            case "G50":
                // The TVA lines carry the Signe that Total multiplies by; the untagged lines are
                // added to the G50 total as they are.
                return new()
                {
                    new LigneMontant { Libelle = "TVA collectée", Famille = "TVA", Signe = 1 },
                    new LigneMontant { Libelle = "TVA déductible", Famille = "TVA", Signe = -1 },
                    new LigneMontant { Libelle = "Crédit de TVA reporté", Famille = "TVA", Signe = -1 },
                    new LigneMontant { Libelle = "IRG / salaires (retenues)" },
                    new LigneMontant { Libelle = "Acompte provisionnel (IBS / IRG-BIC)" },
                    new LigneMontant { Libelle = "Taxe locale de solidarité (TLS)", CalcParTaux = true },
                    new LigneMontant { Libelle = "Droit de timbre" },
                    new LigneMontant { Libelle = "Autres taxes / retenues" }
                };
            case "G50 ter":
                return LignesG50Ter();
        }
        var lignes = new List<LigneMontant>();
        // The auto-entrepreneur regime keeps only the reduced-rate activity line.
        if (regime != Regime.AutoEntrepreneur)
        {
            lignes.Add(new LigneMontant { Libelle = "Production et vente de biens", Famille = "IFU",
                                          CalcParTaux = true, Taux = p.TauxIfuProduction });
            lignes.Add(new LigneMontant { Libelle = "Autres activités (services…)", Famille = "IFU",
                                          CalcParTaux = true, Taux = p.TauxIfuServices });
        }
        // The "Auto-" label prefix is what MinimumApplicable and the plafond alert use to spot
        // auto-entrepreneur turnover.
        lignes.Add(new LigneMontant { Libelle = "Auto-entrepreneur", Famille = "IFU",
                                      CalcParTaux = true, Taux = p.TauxIfuReduit });
        // The MIN line starts at zero and is filled in by Calcul.Total.
        lignes.Add(new LigneMontant { Libelle = LibelleMinimum, Famille = "MIN" });
        if (code == "G12 bis")
            foreach (var l in LibellesSalaires) lignes.Add(new LigneMontant { Libelle = l, Famille = "SAL" });
        return lignes;
    }
}

/// <summary>
/// Moteur de calcul fiscal :
///   - G12 : IFU = CA × taux par activité, avec minimum d'imposition
///   - G50 : TVA nette + taxes ; solde TVA négatif = crédit reporté
///   - G50 ter : IRG versé sur les salaires
///   - G12 bis : IFU sur le CA réalisé, compte tenu du CA prévisionnel (G12)
/// </summary>
public static class Calcul
{
    /// <summary>
    /// The method clears info, then picks a branch by code; an unknown code returns the plain,
    /// unrounded sum of amounts.
    /// </summary>
    public static decimal Total(string code, List<LigneMontant> l, Parametres p, out string info,
        Regime regime = Regime.Forfaitaire)
    {
        info = "";
        if (code == "G50")
        {
            decimal tva = 0, autres = 0;
            foreach (var x in l)
            {
                // With collected 100000, deductible 30000 and carried credit 80000, tva comes to
                // -10000.
                if (x.Famille == "TVA") tva += x.Signe * x.Montant;
                else autres += x.Montant;
            }
            // A negative TVA balance is reported as a credit and set to zero, so it never lowers
            // the other taxes.
            if (tva < 0)
            {
                info = $"Crédit de TVA à reporter : {-tva:N2} DA";
                tva = 0;
            }
            return Math.Round(tva + autres, 2);
        }
        if (code == "G50 ter")
        {
            // Total = IRG versé ; les salaires imposables servent au contrôle de cohérence.
            decimal irg = l.Where(x => x.Famille == Modeles.FamIrg).Sum(x => x.Montant);
            decimal salaires = l.Where(x => x.Famille == Modeles.FamSalI).Sum(x => x.Montant);
            // These consistency checks only set info and leave the returned IRG unchanged.
            if (irg > 0 && salaires == 0)
                info = "Saisissez aussi le montant des salaires imposables (colonne du formulaire)";
            else if (salaires > 0 && irg > salaires)
                info = "IRG supérieur aux salaires imposables : à vérifier";
            return Math.Round(irg, 2);
        }
        if (code == "G12 bis")
        {
            var ifu = l.Where(x => x.Famille == "IFU").ToList();
            decimal totalCA = ifu.Sum(x => x.Base);
            decimal prevu = ifu.Sum(x => x.Prevu);
            // Per line, realised base minus exempt minus the taxable forecast, floored at 0; Base
            // 500000 with Prevu 400000 and no exemptions gives 100000.
            decimal exoIfu = ifu.Sum(x => Math.Max(0m, x.Base - x.Exonere - (x.Prevu - x.PrevuExo)));
            decimal exoTot = ifu.Sum(x => x.Exonere);
            info = $"CA réalisé : {totalCA:N2} DA" + (exoTot > 0 ? $" (dont exonéré : {exoTot:N2} DA)" : "");
            if (totalCA > p.PlafondIfu) info += AlertePlafond(p);
            if (ifu.Where(x => x.Libelle.StartsWith("Auto-")).Sum(x => x.Base) > p.PlafondAutoEntrepreneur)
                info += AlerteAutoEntrepreneur(p);
            info += prevu > 0
                ? $" — CA prévisionnel (G12) : {prevu:N2} DA ; CA complémentaire : {exoIfu:N2} DA"
                : " — aucun CA prévisionnel (G12) : IFU dû en totalité";
            decimal ifuNet = ifu.Sum(x => x.Montant);
            // The minimum applies only when there is no G12 forecast and the regime is not
            // auto-entrepreneur.
            decimal minApplicable = prevu > 0 || regime == Regime.AutoEntrepreneur
                ? 0 : MinimumApplicable(l, p, regime);
            decimal apres = ifuNet;
            if (apres < minApplicable)
            {
                info += $" — minimum d'imposition appliqué ({minApplicable:N0} DA)";
                apres = minApplicable;
            }
            // Every MIN line gets the gap between the applied amount and the IFU lines; IFU 8000
            // against a 10000 minimum gives 2000.
            foreach (var x in l.Where(x => x.Famille == "MIN"))
                x.Montant = Math.Round(Math.Max(0m,
                    apres - ifu.Sum(t => t.Montant)), 2);
            return Math.Round(apres, 2);
        }
        if (code == "G12")
        {
            // MIN lines are left out because an earlier call may already have written a top-up
            // into them, which would otherwise be counted twice.
            decimal ifu = l.Where(x => x.Famille != "MIN").Sum(x => x.Montant);
            decimal totalCA = l.Sum(x => x.Base);
            info = $"CA total : {totalCA:N2} DA" + (l.Sum(x => x.Exonere) > 0
                ? $" (dont exonéré : {l.Sum(x => x.Exonere):N2} DA)" : "");
            if (totalCA > p.PlafondIfu) info += AlertePlafond(p);
            if (l.Where(x => x.Libelle.StartsWith("Auto-")).Sum(x => x.Base) > p.PlafondAutoEntrepreneur)
                info += AlerteAutoEntrepreneur(p);
            decimal min = MinimumApplicable(l, p, regime);
            // For auto-entrepreneurs the minimum is only reported, so ifu stays at its computed
            // value and the MIN lines receive 0.
            if (regime == Regime.AutoEntrepreneur)
                info += $" — auto-entrepreneur : IFU dû = calcul réel (non arrondi au minimum) ; " +
                        $"minimum d'imposition : {min:N0} DA";
            else if (ifu < min)
            {
                info += $" — minimum d'imposition appliqué ({min:N0} DA)";
                ifu = min;
            }
            foreach (var x in l.Where(x => x.Famille == "MIN"))
                x.Montant = Math.Round(Math.Max(0m, ifu - l.Where(y => y.Famille != "MIN").Sum(y => y.Montant)), 2);
            return Math.Round(ifu, 2);
        }
        return l.Sum(x => x.Montant);
    }

    private static string AlertePlafond(Parametres p)
        => $" — dépasse le plafond IFU ({p.PlafondIfu:N0} DA) : l'IFU reste applicable cette année et " +
           $"la suivante, puis passage au réel (art. 282 ter)";

    private static string AlerteAutoEntrepreneur(Parametres p)
        => $" — CA auto-entrepreneur au-dessus de {p.PlafondAutoEntrepreneur:N0} DA : seuil du statut " +
           $"dépassé, à vérifier";

    /// <summary>Minimum d'imposition applicable à la déclaration saisie (forfait ou auto-entrepreneur).</summary>
    public static decimal MinimumApplicable(List<LigneMontant> l, Parametres p,
        Regime regime = Regime.Forfaitaire)
    {
        // Outside the auto-entrepreneur regime, the reduced minimum applies only when all of the
        // base is on "Auto-" lines and that base is positive; an empty list gives MinimumIfu.
        if (regime == Regime.AutoEntrepreneur)
            return p.MinimumAutoEntrepreneur;
        decimal total = l.Sum(x => x.Base);
        decimal tousCaAe = l.Where(x => x.Libelle.StartsWith("Auto-")).Sum(x => x.Base);
        return tousCaAe > 0 && total == tousCaAe ? p.MinimumAutoEntrepreneur : p.MinimumIfu;
    }

    /// <summary>Échéancier : paiement fractionné en trois tranches pour le G12 (50% / 25% / 25%).</summary>
    public static List<(string Libelle, decimal Montant)> Echeancier(decimal total, decimal minimum, bool fractionne)
    {
        var plan = new List<(string, decimal)>();
        // Without splitting, or with a zero or negative total, there is a single instalment for
        // the whole amount.
        if (!fractionne || total <= 0)
        {
            plan.Add(("Paiement intégral au dépôt de la G12", total));
            return plan;
        }
        decimal p50 = Math.Round(total * 0.50m, 2);
        decimal p25 = Math.Round(total * 0.25m, 2);
        // The last instalment takes whatever rounding left over, so the three add up to the total;
        // 1000.01 gives 500.00, 250.00 and 250.01.
        decimal reste = total - p50 - p25;
        plan.Add(("Au dépôt de la G12 (50 % de l'IFU)", p50));
        plan.Add(("Du 1er au 15 septembre (25 % de l'IFU)", p25));
        plan.Add(("Du 1er au 15 décembre (25 % de l'IFU)", reste));
        return plan;
    }
}
