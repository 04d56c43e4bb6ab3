/*
 * Computes indicative filing deadlines for each company that is not closed, based on its regime,
 * and shows them in a page. Calculer sets a window from 1 January of last year (or the creation
 * date, if later) to six months ahead. It asks DuRegime for every period of each year that can
 * fall due in that window and keeps the dates inside it. Each kept deadline gets a state from the
 * saved declarations and today's date. EcheancesPage filters the result by the selected company
 * and hands a chosen deadline to App.NouvelleDeclaration.
 */
namespace DeclarationDGI;

/// <summary>Date limite de dépôt d'un formulaire pour une société et une période.</summary>
public class Echeance
{
    /// <summary>
    /// Null until Calculer assigns it after DuRegime has created the entry.
    /// </summary>
    public Contribuable Societe { get; set; } = null!;
    public string Code { get; set; } = "";
    /// <summary>Written as a Declaration's Periode: "MM/AAAA", "Tn/AAAA" or "AAAA".</summary>
    public string Periode { get; set; } = "";
    public DateTime Date { get; set; }
    public string Libelle { get; set; } = "";
    /// <summary>"En retard", "Proche", "À venir" or "Déposée".</summary>
    public string Etat { get; set; } = "";
}

/// <summary>Échéances indicatives de chaque société, selon son régime.</summary>
public static class Echeances
{
    public static readonly string[] Mois = { "Janvier", "Février", "Mars", "Avril", "Mai", "Juin", "Juillet", "Août", "Septembre", "Octobre", "Novembre", "Décembre" };

    /// <summary>Année d'une période : "03/2026", "T1/2026" et "2026" donnent 2026 (0 sinon).</summary>
    public static int AnneeFiscale(string periode)
    {
        var p = periode.Split('/');
        // Only the last segment is parsed: "T1/2026" gives "2026", which gives 2026; an empty
        // string or "abc" gives 0.
        return int.TryParse(p[p.Length - 1], out int a) ? a : 0;
    }

    /// <summary>"03/2026" → "Mars 2026", "T1/2026" → "T1 2026" ; toute autre période telle quelle.</summary>
    public static string LibellePeriode(string periode)
    {
        var p = periode.Split('/');
        if (p.Length != 2 || !int.TryParse(p[1], out _)) return periode;
        // "03/2026" gives m = 3, which gives "Mars 2026"; "13/2026" is out of range and falls
        // through to the quarter check.
        if (int.TryParse(p[0], out int m) && m is >= 1 and <= 12) return Mois[m - 1] + " " + p[1];
        return Modeles.Trimestre(periode) > 0 ? p[0] + " " + p[1] : periode;
    }

    /// <summary>(fond, couleur) du badge d'un état.</summary>
    public static (Color fond, Color couleur) CouleursEtat(string etat) => etat switch
    {
        "En retard" => (Color.FromArgb(254, 242, 242), Theme.Red),
        "Proche" => (Color.FromArgb(255, 247, 237), Theme.Orange),
        "Déposée" => (Color.FromArgb(236, 253, 245), Theme.Green),
        _ => (Color.FromArgb(239, 246, 255), Theme.Blue)
    };

    /// <summary>Échéances des sociétés non archivées, triées par date.</summary>
    public static List<Echeance> Calculer(DonneesApp data, DateTime aujourdhui)
    {
        // Time of day is dropped so that (e.Date - jour).Days counts whole days.
        DateTime jour = aujourdhui.Date;
        DateTime fin = jour.AddMonths(6);
        var l = new List<Echeance>();
        foreach (var s in data.Societes.Where(x => !x.Cloturee))
        {
            // With today 10/03/2026: a company created in 2020 gives 01/01/2025, and one created
            // on 15/08/2025 gives 15/08/2025.
            DateTime debut = s.DateCreation.Date > new DateTime(jour.Year - 1, 1, 1) ? s.DateCreation.Date : new DateTime(jour.Year - 1, 1, 1);
            // Periods of the year before debut can still fall due inside the window (January deadlines).
            for (int an = debut.Year - 1; an <= fin.Year; an++)
            {
                foreach (var e in DuRegime(s, an))
                {
                    // Both bounds are inclusive.
                    if (e.Date < debut || e.Date > fin) continue;
                    e.Societe = s;
                    // A non-draft declaration with the same company, code and exact period string
                    // wins even over a late date. Otherwise a date in the past is late, and up to
                    // 15 days ahead is "Proche": deadline 20/03 with today 10/03 is 10 days, so
                    // "Proche".
                    e.Etat = data.Declarations.Any(d => d.SocieteId == s.Id && d.Code == e.Code && d.Periode == e.Periode && d.Statut != "Brouillon") ? "Déposée"
                        : e.Date < jour ? "En retard"
                        : (e.Date - jour).Days <= 15 ? "Proche"
                        : "À venir";
                    l.Add(e);
                }
            }
        }
        // OrderBy is stable, so entries with the same date keep their company and year order.
        return l.OrderBy(e => e.Date).ToList();
    }

    // Deadlines of the periods of one year, after the company's regime.
    private static IEnumerable<Echeance> DuRegime(Contribuable s, int an)
    {
        // Quarter n falls due the 20th of month 3n + 1 (n = 4: 20 January of the next year).
        static DateTime Trimestre(int an, int n) => new DateTime(an, 3 * n, 20).AddMonths(1);
        switch (s.Regime)
        {
            case Regime.Reel:
                for (int m = 1; m <= 12; m++)
                    yield return Nouvelle("G50", $"{m:00}/{an}", new DateTime(an, m, 20).AddMonths(1), $"G50 — {Mois[m - 1]} {an}");
                break;
            case Regime.ReelSimplifie:
                for (int n = 1; n <= 4; n++)
                    yield return Nouvelle("G50", $"T{n}/{an}", Trimestre(an, n), $"G50 — T{n} {an}");
                break;
            // Any regime other than the two above gets the yearly IFU deadlines.
            default:
                // The forecast G12 is skipped for companies flagged NouveauContribuable; the final
                // G12 bis is due on 20 January of the next year.
                if (!s.NouveauContribuable)
                    yield return Nouvelle("G12", $"{an}", new DateTime(an, 6, 30), $"IFU prévisionnelle {an}");
                yield return Nouvelle("G12 bis", $"{an}", new DateTime(an + 1, 1, 20), $"IFU définitive {an}");
                if (s.ASalaries)
                    for (int n = 1; n <= 4; n++)
                        yield return Nouvelle("G50 ter", $"T{n}/{an}", Trimestre(an, n), $"IRG/salaires T{n} {an}");
                break;
        }
    }

    /// <summary>
    /// Societe and Etat are left unset here; Calculer assigns them only to the entries it keeps.
    /// </summary>
    private static Echeance Nouvelle(string code, string periode, DateTime date, string libelle)
        => new() { Code = code, Periode = periode, Date = date, Libelle = libelle };
}

/// <summary>Page « Échéances » : dates limites de dépôt, et préparation de la déclaration d'une échéance.</summary>
public class EcheancesPage : Page
{
    private readonly FiltreSocieteCombo cboFiltre;
    private readonly DataGridView grille = new() { ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false, Dock = DockStyle.Fill };

    public EcheancesPage(MainForm app) : base(app)
    {
        var head = EnTete("Échéances", "Dates limites de dépôt selon le régime de chaque société (indicatives)");
        // The header is made taller to hold the company filter placed at y = 78.
        head.Height = 116;
        cboFiltre = new FiltreSocieteCombo(app) { Location = new Point(0, 78) };
        head.Controls.Add(cboFiltre);
        // Remplir runs on the combo's UtilisateurChange event; Rafraichir calls it directly after
        // reloading the combo.
        cboFiltre.UtilisateurChange += Remplir;
        var preparer = new BoutonRond("Préparer la déclaration", true) { Width = 220 };
        preparer.Click += (s, e) => Preparer();
        head.Controls.Add(preparer);
        Droite(head, preparer, 4);

        Theme.StyleGrille(grille);
        foreach (string c in new[] { "Société", "Échéance", "Période", "Date limite", "État" })
            grille.Columns.Add(c, c);
        grille.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Preparer(); };
        Controls.Add(grille);
        Controls.Add(head);
        grille.BringToFront();
    }

    public override void Rafraichir()
    {
        cboFiltre.Recharger();
        Remplir();
    }

    private void Remplir()
    {
        grille.Rows.Clear();
        // Recomputed from DateTime.Today on every fill, so the states change with the date; a null
        // FiltreId shows all companies.
        foreach (var e in Echeances.Calculer(App.Data, DateTime.Today).Where(x => App.FiltreId == null || x.Societe.Id == App.FiltreId))
        {
            int i = grille.Rows.Add(e.Societe.Nom, e.Libelle, Echeances.LibellePeriode(e.Periode), e.Date.ToString("dd/MM/yyyy"), e.Etat);
            grille.Rows[i].Tag = e;
            // Only the text colour of the badge pair is used in the grid.
            grille.Rows[i].Cells[4].Style.ForeColor = Echeances.CouleursEtat(e.Etat).couleur;
        }
    }

    private void Preparer()
    {
        // Returns when there is no current row or its Tag is not an Echeance.
        if (grille.CurrentRow?.Tag is not Echeance e) return;
        // Filed deadlines are refused; late or upcoming ones go to NouvelleDeclaration with a null
        // first argument and the deadline.
        if (e.Etat == "Déposée") { Loc.Box("Cette échéance est déjà couverte par une déclaration déposée.", "Échéances"); return; }
        App.NouvelleDeclaration(null, e);
    }
}
