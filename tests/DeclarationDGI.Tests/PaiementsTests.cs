/*
 * Tests the payment flow. PaiementsPage lists what remains to pay, splitting a fractioned G12 into
 * three instalments. SaisiePaiementPage records a payment, validates a cheque, attaches and
 * removes a scan, and unmarks a payment. A theory pins how Statut and TranchesPayees change as
 * single instalments or whole declarations are paid or unmarked. TranchesPayees behaves as bits,
 * with instalment n adding 2^(n−1): paying instalment 2 on nothing paid gives 2, and unmarking 2
 * on a fully paid G12 gives 7 − 2 = 5.
 */
namespace DeclarationDGI.Tests;

public class PaiementsTests : EssaiBase
{
    /// <summary>
    /// A filed, fractioned G12 of 100,000 under the forfaitaire regime; payees is written straight
    /// into TranchesPayees.
    /// </summary>
    static Declaration G12(DonneesApp data, string statut = "Déposée", int payees = 0) => new()
    {
        SocieteId = data.Societes[0].Id, Code = "G12", Periode = "2026", Regime = Regime.Forfaitaire,
        Fractionne = true, Total = 100000, Statut = statut, TranchesPayees = payees
    };

    // Mono's open dialog: the file name typed, then "Open".
    static DialogResult Choisir(Form dialogue, string chemin)
    {
        // Mono's dialog says so when its first folder (the desktop) is missing.
        if (dialogue.GetType().Name.Contains("MessageBox")) return DialogResult.OK;
        // The file-name box is the editable ComboBox of exactly that type; subclasses are excluded
        // by the type check.
        Tous(dialogue).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = chemin;
        Cliquer(dialogue, "Open");
        // None leaves the dialog running, so it closes itself through "Open".
        return DialogResult.None;
    }

    [Fact]
    public void Une_tranche_se_paie_par_cheque_reprend_un_scan_puis_revient_a_payer()
    {
        DonneesApp data = DonneesNeuves();
        var g12 = G12(data);
        data.Declarations.Add(g12);
        // The filed G50 of 4,000 is listed. The G50 of 999 has no status set, and the expected
        // rows show that only filed declarations appear.
        data.Declarations.Add(new Declaration { SocieteId = g12.SocieteId, Code = "G50", Periode = "10/2026", Total = 4000, Statut = "Déposée", DateCreation = DateTime.Now.AddDays(-1) });
        data.Declarations.Add(new Declaration { SocieteId = g12.SocieteId, Code = "G50", Periode = "11/2026", Total = 999 });
        using var f = new MainForm(data);
        f.Show();
        f.Aller("Paiements");
        var g = (DataGridView)Champ(Contenu(f), "grille")!;
        Assert.Equal(new[] { "G12  ·  tranche 1/3", "G12  ·  tranche 2/3", "G12  ·  tranche 3/3", "G50" }, g.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
        // 100,000 is split 50 %, 25 %, 25 %, and 50,000 + 25,000 + 25,000 + 4,000 gives the
        // 104,000 left to pay.
        Assert.Equal(new[] { 50000m, 25000m, 25000m, 4000m }.Select(m => m.ToString("N2")), g.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value));
        Assert.Equal($"Reste à payer : {104000m:N2} DA", ((Label)Champ(Contenu(f), "lblTotal")!).Text);

        // Row 1 is the second instalment, which becomes Tranche 2 below.
        Clic(g, 1);
        Attendre();
        var page = Assert.IsType<SaisiePaiementPage>(Contenu(f));
        Tous(page).OfType<RadioButton>().Single(r => r.Text == "Chèque").Checked = true;
        // A cheque with no number is refused with a message and nothing is recorded.
        Assert.Contains("Saisissez le numéro du chèque.", Assert.Single(Repondre(() => Cliquer(page, "Valider le paiement"))));
        Tous(page).OfType<TextBox>().Single().Text = "0012345";
        Tous(page).OfType<DateTimePicker>().Single().Value = DateTime.Today.AddDays(-3);
        Cliquer(page, "Valider le paiement");
        Attendre();
        var r = Assert.Single(g12.Reglements);
        Assert.Equal((2, "Chèque", "0012345", DateTime.Today.AddDays(-3)), (r.Tranche, r.Mode, r.NumeroCheque, r.Date));
        // Paying instalment 2 on nothing paid sets bit value 2. The status stays Déposée because
        // instalments remain.
        Assert.Equal((2, "Déposée"), (g12.TranchesPayees, g12.Statut));
        page = (SaisiePaiementPage)Contenu(f);
        // After the page reloads, its button bar must lie wholly inside its parent's client area.
        var boutons = Trouver<Button>(page, "Marquer à payer").Parent;
        Assert.True(boutons.Parent.ClientRectangle.Contains(boutons.Bounds));

        // A real 40×30 PNG is written under the test root so the attachment has a file to copy.
        var png = Path.Combine(Racine, "recu.png");
        using (var image = new Bitmap(40, 30)) image.Save(png);
        Repondre(() => Cliquer(page, "Joindre le scan"), d => Choisir(d, png));
        Attendre();
        var scan = Assert.Single(g12.Justificatifs);
        // Scans are stored in a folder named after the declaration's Id, under Fichier; Nom keeps
        // the original file name.
        var fichier = Path.Combine(DataStore.DossierJustificatifs, g12.Id.ToString(), scan.Fichier);
        Assert.Equal((2, "recu.png", true), (scan.Tranche, scan.Nom, File.Exists(fichier)));
        // Opening hands the file to the system (no "introuvable").
        Assert.DoesNotContain(Repondre(() => Cliquer(page, "Ouvrir le scan")), m => m.Contains("introuvable"));

        // Unmarking, confirmed with Yes, clears the instalment's bit and removes its Reglement.
        Repondre(() => Cliquer(page, "Marquer à payer"), DialogResult.Yes);
        Attendre();
        Assert.Equal((0, "Déposée", 0), (g12.TranchesPayees, g12.Statut, g12.Reglements.Count));
        Repondre(() => Cliquer(page, "Retirer le scan"), DialogResult.Yes);
        Attendre();
        Assert.Empty(g12.Justificatifs);
        Assert.False(File.Exists(fichier));
        // Reloaded from disk, so the removal was saved as well.
        Assert.Empty(DataStore.Charger().Declarations.Single(d => d.Id == g12.Id).Justificatifs);

        Cliquer(page, "Retour");
        Assert.IsType<PaiementsPage>(Contenu(f));
        f.Close();
    }

    // PaiementsPage.Statut: a whole declaration, the last instalment, one instalment unmarked on a paid one.
    [Theory]
    [InlineData("G50", "Déposée", 0, 0, true, "Payée", 0)]
    [InlineData("G12", "Déposée", 3, 3, true, "Payée", 7)]
    [InlineData("G12", "Payée", 0, 2, false, "Déposée", 5)]
    [InlineData("G50", "Payée", 0, 0, false, "Déposée", 0)]
    public void Le_statut_suit_les_tranches_payees(string code, string statut, int payees, int tranche, bool payer, string attendu, int payeesApres)
    {
        // Rows: a whole G50 paid becomes Payée; the last G12 instalment paid (3 → 7) becomes
        // Payée; instalment 2 unmarked on a Payée G12 counts all three as paid and gives 5; an
        // unmarked G50 returns to Déposée.
        DonneesApp data = DonneesNeuves();
        var d = G12(data, statut, payees);
        d.Code = code;
        data.Declarations.Add(d);
        using var f = new MainForm(data);
        f.Show();
        f.OuvrirPaiement(d, tranche, 1);
        var page = Contenu(f);
        // Cash needs no cheque number, so validating goes through.
        if (payer) Tous(page).OfType<RadioButton>().Single(r => r.Text == "Espèces").Checked = true;
        // Yes answers the confirmation that unmarking asks for; when paying, the reply is not
        // needed.
        Repondre(() => Cliquer(page, payer ? "Valider le paiement" : "Marquer à payer"), DialogResult.Yes);
        Assert.Equal((attendu, payeesApres), (d.Statut, d.TranchesPayees));
        Assert.Equal(payer ? 1 : 0, d.Reglements.Count);
        f.Close();
    }
}
