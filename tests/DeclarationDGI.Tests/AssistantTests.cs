/*
 * UI tests of the declaration wizard. Each test opens MainForm over fresh data, drives the wizard
 * inside Repondre the way a user would, then checks the texts shown and the declarations saved.
 * Reloading through DataStore.Charger checks what was written to disk.
 */
namespace DeclarationDGI.Tests;

/// <summary>The declaration wizard, opened as MainForm opens it and driven as a user does.</summary>
public class AssistantTests : EssaiBase
{
    /// <summary>
    /// The fresh data's companies are replaced by the given ones. Attendre lets the shown window
    /// handle its pending messages before the test drives it.
    /// </summary>
    private static MainForm Ouvrir(params Contribuable[] societes)
    {
        var data = DonneesNeuves();
        data.Societes.Clear();
        data.Societes.AddRange(societes);
        var f = new MainForm(data);
        f.Show();
        Attendre();
        return f;
    }

    /// <summary>
    /// Every company is named "Atelier Nour", the name that the duplicate message in
    /// Creation_refusee expects.
    /// </summary>
    private static Contribuable Societe(Regime regime, bool salaries = false, bool nouveau = false) =>
        new() { Nom = "Atelier Nour", Regime = regime, ASalaries = salaries, NouveauContribuable = nouveau };

    /// <summary>Opens the wizard through MainForm and drives it; returns the texts of the message boxes met.</summary>
    private static List<string> Assistant(MainForm f, Action<DeclarationWizard> conduire, Declaration? existante = null)
    {
        var textes = new List<string>();
        Exception? erreur = null;
        // Repondre only handles modal windows, so the wizard is driven from its timer while
        // NouvelleDeclaration is blocked. The inner Repondre answers the message boxes the driving
        // opens and collects their texts.
        Repondre(() => f.NouvelleDeclaration(existante), fenetre =>
        {
            if (fenetre is not DeclarationWizard w) return DialogResult.None;
            // A failed assertion must not escape into the message loop.
            try { textes.AddRange(Repondre(() => conduire(w))); }
            catch (Exception e) { erreur = e; }
            // If the driving did not end the wizard, closing it lets the modal call return.
            if (w.DialogResult == DialogResult.None) w.Close();
            return DialogResult.None;
        });
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (erreur != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(erreur).Throw();
        return textes;
    }

    /// <summary>
    /// The combo box is read by field name through reflection. FindIndex gives −1 when no item
    /// matches, which clears the selection. "G12 —" keeps G12 apart from G12 bis.
    /// </summary>
    private static void Choisir(DeclarationWizard w, string champ, string debut)
    {
        var c = (ComboBox)Champ(w, champ)!;
        c.SelectedIndex = c.Items.Cast<object>().ToList().FindIndex(x => x.ToString()!.StartsWith(debut));
    }

    /// <summary>
    /// The wizard holds exactly one grid; First throws when no row has this label.
    /// </summary>
    private static DataGridViewRow Ligne(DeclarationWizard w, string libelle) =>
        Tous(w).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Libelle"].Value == libelle);

    private static void Saisir(DeclarationWizard w, string libelle, string colonne, decimal valeur) =>
        Ligne(w, libelle).Cells[colonne].Value = valeur;

    private static string DA(decimal v) => $"{v:N2} DA";

    [Fact]
    public void G12_sous_le_minimum_jusqu_a_Terminer()
    {
        using var f = Ouvrir(Societe(Regime.Forfaitaire));
        Assistant(f, w =>
        {
            Choisir(w, "_type", "G12 —");
            Choisir(w, "_annee", "2026");
            Cliquer(w, "Saisir les montants →");
            Assert.True(Ligne(w, Modeles.LibelleMinimum).Cells.Cast<DataGridViewCell>().All(c => c.ReadOnly));
            Assert.True(Ligne(w, "Production et vente de biens").Cells["Montant"].ReadOnly);
            // As expected here: a base of 200000 gives 10000 of tax, and the minimum line adds
            // 20000, for a total of 30000.
            Saisir(w, "Production et vente de biens", "Base", 200000);
            Assert.Equal(10000m, Ligne(w, "Production et vente de biens").Cells["Montant"].Value);
            Assert.Equal(20000m, Ligne(w, Modeles.LibelleMinimum).Cells["Montant"].Value);
            Assert.Contains(DA(30000), TexteDe(w));
            Cliquer(w, "Vérifier la déclaration →");
            Assert.Contains("minimum d'imposition appliqué", TexteDe(w));
            Assert.Contains("TOTAL : " + DA(30000), TexteDe(w));
            Cliquer(w, "Continuer vers le PDF →");
            Trouver<RadioButton>(w, "Déposée").Checked = true;
            Trouver<CheckBox>(w, "Paiement fractionné").Checked = true;
            Assert.Contains("Tranche 1 — Au dépôt de la G12 (50 % de l'IFU) — " + DA(15000), TexteDe(w));
            Cliquer(w, "Terminer ✓");
        });

        // Reloading from disk checks what Terminer saved, not the objects in memory.
        var d = Assert.Single(DataStore.Charger().Declarations);
        Assert.Equal(("G12", "2026", "Déposée", 30000m, true), (d.Code, d.Periode, d.Statut, d.Total, d.Fractionne));
        Assert.Equal(new[] { 10000m, 0, 0, 20000m }, d.Lignes.Select(l => l.Montant));
        Assert.Equal(200000m, d.Lignes[0].Base);
        f.Aller("Paiements");
        var paiements = Tous(f).OfType<DataGridView>().Single(g => g.Visible).Rows.Cast<DataGridViewRow>();
        // With split payment, the first tranche is half of 30000, and the other two are 7500 each.
        Assert.Equal(new[] { 15000m, 7500m, 7500m }.Select(v => v.ToString("N2")), paiements.Select(r => (string)r.Cells[3].Value));
    }

    [Fact]
    public void G12_bis_reprend_la_G12_et_l_IRG_des_G50_ter()
    {
        var societe = Societe(Regime.Forfaitaire, salaries: true);
        using var f = Ouvrir(societe);
        var g12 = new Declaration { SocieteId = societe.Id, Code = "G12", Periode = "2026", Statut = "Déposée" };
        g12.Lignes = Modeles.LignesInitiales("G12", f.Data.ReglesDe(g12));
        g12.Lignes[0].Base = 200000;
        f.Data.Declarations.Add(g12);
        // Only T1 and T2 exist, so the IRG line must total 12000 + 8000 and T3 and T4 are reported
        // missing.
        foreach (var (t, irg) in new[] { (1, 12000m), (2, 8000m) })
        {
            var g50ter = new Declaration { SocieteId = societe.Id, Code = "G50 ter", Periode = $"T{t}/2026", Lignes = Modeles.LignesG50Ter() };
            g50ter.Lignes[1].Montant = irg;
            f.Data.Declarations.Add(g50ter);
        }

        Assistant(f, w =>
        {
            Choisir(w, "_type", "G12 bis");
            Choisir(w, "_annee", "2026");
            Cliquer(w, "Saisir les montants →");
            Assert.Equal(200000m, Ligne(w, "Production et vente de biens").Cells["Prevu"].Value);
            Assert.Equal(20000m, Ligne(w, Modeles.LibellesSalaires[3]).Cells["Montant"].Value);
            Assert.Contains($"IRG cumulé de l'exercice : {20000m:N2} DA sur 2 trimestre(s)", TexteDe(w));
            Saisir(w, "Production et vente de biens", "Base", 500000);
            Assert.Equal(15000m, Ligne(w, "Production et vente de biens").Cells["Montant"].Value);
            Cliquer(w, "Vérifier la déclaration →");
            Assert.Contains("G50 ter manquante(s) pour l'exercice 2026 (T3, T4)", TexteDe(w));
            Cliquer(w, "Continuer vers le PDF →");
            Cliquer(w, "Terminer ✓");
        });

        var bis = DataStore.Charger().Declarations.Single(x => x.Code == "G12 bis");
        // No status was chosen in the wizard, so the saved G12 bis stays a draft.
        Assert.Equal(("2026", 15000m, "Brouillon"), (bis.Periode, bis.Total, bis.Statut));
        Assert.Equal((500000m, 200000m, 15000m), (bis.Lignes[0].Base, bis.Lignes[0].Prevu, bis.Lignes[0].Montant));
    }

    [Theory]
    [InlineData(Regime.Reel, false, "G50 —", "Mars", "03/2026", 2000, "Crédit de TVA à reporter : 50")]
    [InlineData(Regime.ReelSimplifie, false, "G50 —", "T3", "T3/2026", 2000, "Crédit de TVA à reporter : 50")]
    [InlineData(Regime.Forfaitaire, true, "G50 ter", "T2", "T2/2026", 30000, "")]
    public void G50_et_G50_ter_par_periode(Regime regime, bool salaries, string type, string periode, string attendue, int total, string info)
    {
        using var f = Ouvrir(Societe(regime, salaries));
        Assistant(f, w =>
        {
            Choisir(w, "_type", type);
            Choisir(w, "_annee", "2026");
            Choisir(w, "_periode", periode);
            Cliquer(w, "Saisir les montants →");
            // For G50, deductible VAT exceeds collected VAT by 50000, which the wizard reports as
            // a credit, so the total is the 2000 of stamp duty. For G50 ter, the total is the IRG
            // paid.
            foreach (var (libelle, montant) in type == "G50 ter"
                ? new[] { ("Montant des salaires et rémunérations imposables", 400000m), ("Montant IRG/Salaires versé (barème IRG)", 30000m) }
                : new[] { ("TVA collectée", 100000m), ("TVA déductible", 150000m), ("Droit de timbre", 2000m) })
                Saisir(w, libelle, "Montant", montant);
            Assert.Contains(DA(total), TexteDe(w));
            Assert.Contains(info, TexteDe(w));
            Cliquer(w, "Vérifier la déclaration →");
            Cliquer(w, "Continuer vers le PDF →");
            // Only the G50 shows the notice that the form cannot be filled in automatically.
            Assert.Equal(type == "G50 —", TexteDe(w).Contains("Le remplissage automatique de ce formulaire n'est pas encore disponible"));
            Cliquer(w, "Terminer ✓");
        });
        var d = Assert.Single(DataStore.Charger().Declarations);
        Assert.Equal((attendue, (decimal)total), (d.Periode, d.Total));
    }

    [Theory]
    [InlineData(Regime.Forfaitaire, "G12 —", false, true, "Une déclaration G12 existe déjà pour « Atelier Nour »\n2026 (statut : déposée).")]
    [InlineData(Regime.Forfaitaire, "G12 —", true, false, "Nouveau contribuable : la G12 n'est pas due")]
    [InlineData(Regime.Forfaitaire, "G50 ter", false, false, "La société n'est pas marquée « employeur »")]
    [InlineData(Regime.Reel, "G50 —", false, false, "Choisissez la période.")]
    public void Creation_refusee(Regime regime, string type, bool nouveau, bool doublon, string message)
    {
        var societe = Societe(regime, nouveau: nouveau);
        using var f = Ouvrir(societe);
        if (doublon) f.Data.Declarations.Add(new Declaration { SocieteId = societe.Id, Code = "G12", Periode = "2026", Statut = "Déposée" });
        int avant = f.Data.Declarations.Count;
        var textes = Assistant(f, w =>
        {
            Choisir(w, "_type", type);
            Choisir(w, "_annee", "2026");
            Cliquer(w, "Saisir les montants →");
            // Trouver throws unless the first step's button is still there, so this checks that
            // the wizard did not move on.
            Trouver<Button>(w, "Saisir les montants →");
        });
        Assert.Contains(message, Assert.Single(textes));
        Assert.Equal(avant, f.Data.Declarations.Count);
    }

    [Fact]
    public void Declaration_existante_mise_a_niveau_et_periode_figee()
    {
        var societe = Societe(Regime.Forfaitaire);
        using var f = Ouvrir(societe);
        var d = new Declaration { SocieteId = societe.Id, Code = "G12", Periode = "2025", Regime = Regime.Forfaitaire };
        // The existing declaration lacks its minimum lines, and opening it must add them back.
        d.Lignes = Modeles.LignesInitiales("G12", f.Data.ReglesDe(d)).Where(l => l.Famille != "MIN").ToList();
        f.Data.Declarations.Add(d);
        Assistant(f, w =>
        {
            Assert.Equal("Modifier la déclaration", w.Text);
            Assert.All(Tous(w).OfType<ComboBox>(), c => Assert.False(c.Enabled));
            Assert.Equal(2025, ((ComboBox)Champ(w, "_annee")!).SelectedItem);
            Cliquer(w, "Saisir les montants →");
            Assert.Equal(30000m, Ligne(w, Modeles.LibelleMinimum).Cells["Montant"].Value);
        }, d);
        // No new declaration is added, and the passed object itself now totals 30000.
        Assert.Equal((1, 30000m), (f.Data.Declarations.Count, d.Total));
    }
}
