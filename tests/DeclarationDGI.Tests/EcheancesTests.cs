/*
 * Tests for the due-date calendar Echeances.Calculer and the Échéances page built from it. J
 * parses ISO dates with the invariant culture. Donnees builds data holding only the given
 * companies, and Liste flattens a result into code, period, date and label. The page tests check
 * that the grid follows Calculer's order and labels, that a due date already covered by a filed
 * declaration is refused, and that "Préparer la déclaration" creates a draft for the chosen row.
 * The theories fix, with traced dates, the forms due under each regime, the state of a due date
 * around its deadline, and the limits of the window.
 */
namespace DeclarationDGI.Tests;

public class EcheancesTests : EssaiBase
{
    /// <summary>
    /// The invariant culture makes "2026-03-10" parse the same way on any machine.
    /// </summary>
    static DateTime J(string iso) => DateTime.Parse(iso, System.Globalization.CultureInfo.InvariantCulture);

    static DonneesApp Donnees(params Contribuable[] societes)
    {
        // Unlike DonneesNeuves, this data has no default company, so only the companies passed in
        // produce due dates.
        var d = new DonneesApp();
        d.Societes.AddRange(societes);
        return d;
    }

    static string Liste(List<Echeance> l) =>
        string.Join("; ", l.Select(e => $"{e.Code}|{e.Periode}|{e.Date:yyyy-MM-dd}|{e.Libelle}"));

    [Fact]
    public void La_page_liste_les_echeances_et_refuse_une_echeance_deja_deposee()
    {
        DonneesApp donnees = DonneesNeuves();
        donnees.Societes.Clear();
        var reel = new Contribuable { Nom = "Réel SARL", Regime = Regime.Reel };
        donnees.Societes.Add(reel);
        donnees.Societes.Add(new Contribuable { Nom = "Simplifié EURL", Regime = Regime.ReelSimplifie });
        donnees.Societes.Add(new Contribuable { Nom = "Boutique IFU", Regime = Regime.Forfaitaire, ASalaries = true });
        // The first due date of the réel company gets a filed declaration with the same code and
        // period, so its row must show "Déposée".
        var premiere = Echeances.Calculer(donnees, DateTime.Today).First(e => e.Societe == reel);
        donnees.Declarations.Add(new Declaration { SocieteId = reel.Id, Code = premiere.Code, Periode = premiere.Periode, Statut = "Déposée" });
        using var f = new MainForm(donnees);
        f.Show();
        f.Aller("Échéances");
        Attendre();

        var page = (Page)((Dictionary<string, Page>)Champ(f, "_pages")!)["Échéances"];
        var grille = (DataGridView)Champ(page, "grille")!;
        var attendues = Echeances.Calculer(donnees, DateTime.Today);
        // Column 1 holds the label, and the rows must match Calculer's list one for one, in the
        // same order.
        Assert.Equal(attendues.Select(e => e.Libelle), grille.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
        // Column 0 holds the company. Three distinct values mean each of the three companies has
        // at least one row.
        Assert.Equal(3, grille.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value).Distinct().Count());

        // Column 4 holds the state, and exactly one row must be "Déposée".
        var ligne = grille.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[4].Value == "Déposée");
        grille.CurrentCell = ligne.Cells[0];
        var textes = Repondre(() => Cliquer(page, "Préparer la déclaration"));
        Assert.Contains("Cette échéance est déjà couverte par une déclaration déposée.", Assert.Single(textes));
        f.Close();
    }

    [Fact]
    public void Preparer_la_declaration_ouvre_l_assistant_sur_l_echeance_choisie()
    {
        DonneesApp donnees = DonneesNeuves();
        donnees.Societes.Clear();
        donnees.Societes.Add(new Contribuable { Nom = "Réel SARL", Regime = Regime.Reel });
        var boutique = new Contribuable { Nom = "Boutique IFU", Regime = Regime.Forfaitaire, ASalaries = true };
        donnees.Societes.Add(boutique);
        using var f = new MainForm(donnees);
        f.Show();
        f.Aller("Échéances");
        Attendre();

        var page = (Page)Contenu(f);
        var grille = (DataGridView)Champ(page, "grille")!;
        // Neither the first company, nor the first form of its regime, nor the first quarter.
        var ligne = grille.Rows.Cast<DataGridViewRow>().Last(r => ((Echeance)r.Tag).Code == "G50 ter");
        var e = (Echeance)ligne.Tag;
        grille.CurrentCell = ligne.Cells[0];
        var textes = new List<string>();
        // Each window opened during the click goes to the handler. In the wizard it presses
        // "Saisir les montants →", which creates the draft, then cancels. No message box may
        // appear at any point.
        textes.AddRange(Repondre(() => Cliquer(page, "Préparer la déclaration"), w =>
        {
            // Step 1 left as it opened: the draft made on "Saisir les montants" holds its choices.
            if (w is DeclarationWizard) textes.AddRange(Repondre(() => Cliquer(w, "Saisir les montants →")));
            return DialogResult.Cancel;
        }));

        Assert.Empty(textes);
        // Exactly one declaration is created, with the company, code and period of the chosen row.
        var d = Assert.Single(donnees.Declarations);
        Assert.Equal((boutique.Id, e.Code, e.Periode), (d.SocieteId, d.Code, d.Periode));
        f.Close();
    }

    // Today 10/03/2026, company opened 01/01/2026: the window is 01/01/2026 to 10/09/2026.
    [Theory]
    [InlineData(Regime.Reel, false, false, false,
        "G50|12/2025|2026-01-20|G50 — Décembre 2025; G50|01/2026|2026-02-20|G50 — Janvier 2026; G50|02/2026|2026-03-20|G50 — Février 2026; G50|03/2026|2026-04-20|G50 — Mars 2026; G50|04/2026|2026-05-20|G50 — Avril 2026; G50|05/2026|2026-06-20|G50 — Mai 2026; G50|06/2026|2026-07-20|G50 — Juin 2026; G50|07/2026|2026-08-20|G50 — Juillet 2026")]
    [InlineData(Regime.ReelSimplifie, false, false, false,
        "G50|T4/2025|2026-01-20|G50 — T4 2025; G50|T1/2026|2026-04-20|G50 — T1 2026; G50|T2/2026|2026-07-20|G50 — T2 2026")]
    [InlineData(Regime.Forfaitaire, false, false, false,
        "G12 bis|2025|2026-01-20|IFU définitive 2025; G12|2026|2026-06-30|IFU prévisionnelle 2026")]
    [InlineData(Regime.Forfaitaire, true, false, false,
        "G12 bis|2025|2026-01-20|IFU définitive 2025; G50 ter|T4/2025|2026-01-20|IRG/salaires T4 2025; G50 ter|T1/2026|2026-04-20|IRG/salaires T1 2026; G12|2026|2026-06-30|IFU prévisionnelle 2026; G50 ter|T2/2026|2026-07-20|IRG/salaires T2 2026")]
    [InlineData(Regime.AutoEntrepreneur, false, true, false, "G12 bis|2025|2026-01-20|IFU définitive 2025")]
    [InlineData(Regime.Reel, false, false, true, "")]
    public void Calculer_suit_le_regime(Regime regime, bool salaries, bool nouveau, bool archivee, string attendu)
    {
        // Réel gives a G50 each month, due on the 20th of the next month: December 2025 falls due
        // on 2026-01-20, and July, due on 2026-08-20, is the last before 2026-09-10. Simplifié
        // gives quarters due on 20/01, 20/04 and 20/07. Forfaitaire gives the G12 bis for the
        // previous year and the G12 on 30/06, plus quarterly G50 ter with salaries. A new
        // auto-entrepreneur keeps only the G12 bis, and a closed company gets nothing.
        var s = new Contribuable { Regime = regime, ASalaries = salaries, NouveauContribuable = nouveau, Cloturee = archivee, DateCreation = J("2026-01-01") };
        Assert.Equal(attendu, Liste(Echeances.Calculer(Donnees(s), J("2026-03-10"))));
    }

    // The deadline of T1/2026 (réel simplifié) is 20/04/2026.
    [Theory]
    [InlineData("2026-04-21", null, false, "En retard")]
    [InlineData("2026-04-20", null, false, "Proche")]
    [InlineData("2026-04-05", null, false, "Proche")]
    [InlineData("2026-04-04", null, false, "À venir")]
    [InlineData("2026-04-21", "Brouillon", false, "En retard")]
    [InlineData("2026-04-21", "Payée", false, "Déposée")]
    [InlineData("2026-04-21", "Déposée", true, "En retard")]
    public void Calculer_donne_l_etat(string aujourdhui, string? statut, bool autreSociete, string etat)
    {
        var s = new Contribuable { Regime = Regime.ReelSimplifie, DateCreation = J("2026-01-01") };
        var data = Donnees(s);
        if (statut != null)
            data.Declarations.Add(new Declaration { SocieteId = autreSociete ? Guid.NewGuid() : s.Id, Code = "G50", Periode = "T1/2026", Statut = statut });
        // T1/2026 is late from 21/04 on. It is "Proche" from 05/04 to 20/04, the last 15 days, and
        // "À venir" on 04/04. A draft does not cover it, a paid declaration counts as filed, and
        // another company's declaration is ignored.
        Assert.Equal(etat, Echeances.Calculer(data, J(aujourdhui)).Single(e => e.Periode == "T1/2026").Etat);
    }

    // Réel: a deadline on the 20th of each month. From the opening date (never before 1 January
    // of the previous year) to six months after today, both ends included.
    [Theory]
    [InlineData("2026-03-10", "2020-06-01", "2025-01-20", "2026-08-20")]
    [InlineData("2026-03-10", "2026-02-20", "2026-02-20", "2026-08-20")]
    [InlineData("2026-03-10", "2026-02-21", "2026-03-20", "2026-08-20")]
    [InlineData("2026-02-20", "2020-06-01", "2025-01-20", "2026-08-20")]
    [InlineData("2026-02-19", "2020-06-01", "2025-01-20", "2026-07-20")]
    public void Calculer_borne_la_fenetre(string aujourdhui, string creation, string premiere, string derniere)
    {
        // The window starts at the later of the opening date and 1 January of the previous year,
        // and ends six months after today. Today 2026-03-10 with an opening in 2020 gives
        // 2025-01-20 to 2026-08-20. An opening on 02-21 skips the 02-20 due date, and today on
        // 02-19 ends the window at 08-19, so the last due date is 07-20.
        var l = Echeances.Calculer(Donnees(new Contribuable { Regime = Regime.Reel, DateCreation = J(creation) }), J(aujourdhui));
        Assert.Equal(J(premiere), l.First().Date);
        Assert.Equal(J(derniere), l.Last().Date);
    }

    [Theory]
    [InlineData("03/2026", 2026, "Mars 2026")]
    [InlineData("T1/2026", 2026, "T1 2026")]
    [InlineData("2026", 2026, "2026")]
    [InlineData("13/2026", 2026, "13/2026")]
    [InlineData("T5/2026", 2026, "T5/2026")]
    public void Periodes(string periode, int annee, string libelle)
    {
        // Unknown shapes such as month 13 or quarter T5 still give the year, but their label is
        // the raw period.
        Assert.Equal(annee, Echeances.AnneeFiscale(periode));
        Assert.Equal(libelle, Echeances.LibellePeriode(periode));
    }
}
