/*
 * Tests for the declarations page. Ouvrir adds a second company and three G50 declarations to a
 * fresh data set, opens MainForm on "Déclarations" and returns the form, the page and its grid,
 * which it reads through Champ. Lignes flattens the grid into one string, so each test can assert
 * a whole view at once. The first test checks grouping by fiscal year, the year and company
 * filters, and folding. The second checks that an operator is refused "Marquer déposée" and that
 * "Supprimer" also removes the declaration's attachments folder. Ouvrir takes Societes[0] as the
 * first company, so it needs data that already holds one, as DonneesNeuves gives.
 */
namespace DeclarationDGI.Tests;

public class DeclarationsTests : EssaiBase
{
    // Ma société: G50 10/2026 (draft, 1 000) and 12/2025 (paid, 300); Beta: G50 T2/2026 (filed, 2 500.50).
    static (MainForm F, Page Page, DataGridView Grille) Ouvrir(DonneesApp data)
    {
        // a is the company the fresh data already holds, shown as "Ma société". b is added so the
        // company filter has a second entry to pick.
        var a = data.Societes[0];
        var b = new Contribuable { Nom = "Beta EURL", Regime = Regime.ReelSimplifie };
        data.Societes.Add(b);
        // This is the only declaration left without a Statut. The second test reads it as
        // Declarations[0] and checks that it is "Brouillon".
        data.Declarations.Add(new Declaration { SocieteId = a.Id, Code = "G50", Periode = "10/2026", Total = 1000, DateCreation = DateTime.Now.AddDays(-1) });
        data.Declarations.Add(new Declaration { SocieteId = b.Id, Code = "G50", Periode = "T2/2026", Total = 2500.5m, Statut = "Déposée" });
        data.Declarations.Add(new Declaration { SocieteId = a.Id, Code = "G50", Periode = "12/2025", Total = 300, Statut = "Payée" });
        var f = new MainForm(data);
        f.Show();
        f.Aller("Déclarations");
        var page = (Page)Contenu(f);
        return (f, page, (DataGridView)Champ(page, "grille")!);
    }

    /// <summary>
    /// Header rows are the rows whose Tag is an int. For them, cells 0, 1 and 4 give the title,
    /// count and total, for example "▼  Exercice 2026|2 décl.|3 500,50". Declaration rows give cell
    /// 0 (the company) and cell 3 (the period label).
    /// </summary>
    static string Lignes(DataGridView g) => string.Join("; ", g.Rows.Cast<DataGridViewRow>().Select(r =>
        r.Tag is int ? $"{r.Cells[0].Value}|{r.Cells[1].Value}|{r.Cells[4].Value}" : $"{r.Cells[0].Value}|{r.Cells[3].Value}"));

    [Fact]
    public void Les_declarations_se_groupent_par_exercice_se_filtrent_et_se_replient()
    {
        var (f, page, g) = Ouvrir(DonneesNeuves());
        using var _ = f;
        // The totals are formatted with the current culture's N2 so that the expected text matches
        // the grid on any machine. The 2026 total is 1000 + 2500.5 = 3500.5.
        string t2026 = 3500.5m.ToString("N2"), t2025 = 300m.ToString("N2");
        // Years come newest first, and within 2026 Beta comes before Ma société. Periods are shown
        // as labels, so "10/2026" becomes "Octobre 2026" and "T2/2026" becomes "T2 2026".
        Assert.Equal($"▼  Exercice 2026|2 décl.|{t2026}; Beta EURL|T2 2026; Ma société|Octobre 2026; ▼  Exercice 2025|1 décl.|{t2025}; Ma société|Décembre 2025", Lignes(g));

        ((ComboBox)Champ(page, "cboAnnee")!).SelectedItem = "Exercice 2025";
        Assert.Equal($"▼  Exercice 2025|1 décl.|{t2025}; Ma société|Décembre 2025", Lignes(g));
        ((ComboBox)Champ(page, "cboAnnee")!).SelectedIndex = 0;

        var filtre = (ComboBox)Champ(page, "cboFiltre")!;
        // Index 2 selects Societes[1], so index 0 is the unfiltered entry and index 1 is the first
        // company. The chosen company is kept on the form as FiltreId.
        filtre.SelectedIndex = 2;
        Assert.Equal(f.Data.Societes[1].Id, f.FiltreId);
        Assert.Equal($"▼  Exercice 2026|1 décl.|{2500.5m:N2}; Beta EURL|T2 2026", Lignes(g));
        filtre.SelectedIndex = 0;

        // A click on a year's header folds it; its count and total stay.
        Clic(g, 0);
        Assert.Equal($"▶  Exercice 2026|2 décl.|{t2026}; ▼  Exercice 2025|1 décl.|{t2025}; Ma société|Décembre 2025", Lignes(g));
        // A second click unfolds the year again, which gives two headers plus three declarations,
        // so 5 rows.
        Clic(g, 0);
        Assert.Equal(5, g.Rows.Count);
        f.Close();
    }

    [Fact]
    public void Marquer_deposee_est_refuse_a_un_operateur_et_Supprimer_retire_les_pieces_jointes()
    {
        var (f, page, g) = Ouvrir(DonneesNeuves());
        using var _ = f;
        var brouillon = f.Data.Declarations[0];
        // A declaration row carries the Declaration object itself as its Tag, so the draft's row
        // is found by reference.
        Clic(g, g.Rows.Cast<DataGridViewRow>().Single(r => r.Tag == brouillon).Index);

        // Repondre collects the text of each message box raised during the click. An operator gets
        // exactly one refusal, and the status stays unchanged.
        Session.Courant = new Utilisateur { Login = "op", Role = Role.Operateur };
        Assert.Contains("ne permet pas cette action", Assert.Single(Repondre(() => Cliquer(page, "Marquer déposée"))));
        Assert.Equal("Brouillon", brouillon.Statut);
        // With no session user, the same click goes through and is saved: a fresh
        // DataStore.Charger reads the declaration back as "Déposée".
        Session.Courant = null;
        Cliquer(page, "Marquer déposée");
        Assert.Equal("Déposée", DataStore.Charger().Declarations.Single(d => d.Id == brouillon.Id).Statut);

        // The attachments folder is named after the declaration's Id under DossierJustificatifs.
        // It gets a file so that deletion has to remove a folder that is not empty.
        var dossier = Path.Combine(DataStore.DossierJustificatifs, brouillon.Id.ToString());
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, "etat.pdf"), "%PDF");
        // The row is selected again before deleting, and the confirmation is answered Yes.
        Clic(g, g.Rows.Cast<DataGridViewRow>().Single(r => r.Tag == brouillon).Index);
        Assert.Contains("Supprimer la déclaration G50 (Octobre 2026) ?", Assert.Single(Repondre(() => Cliquer(page, "Supprimer"), DialogResult.Yes)));
        Assert.DoesNotContain(f.Data.Declarations, d => d.Id == brouillon.Id);
        Assert.False(Directory.Exists(dossier));
        Assert.DoesNotContain("Octobre 2026", Lignes(g));
        f.Close();
    }
}
