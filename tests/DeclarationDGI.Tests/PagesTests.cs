/*
 * Opens a fresh MainForm on a named page, then acts on the page's private controls found by field
 * name. Each test checks the screen, and often what DataStore reads back from disk. The tests
 * cover simulators that compute on typed text, saved rules that only apply to new declarations, a
 * restore that closes the window, and the harvest of form PDFs into the forms folder.
 */
namespace DeclarationDGI.Tests;

/// <summary>Documents, Simulateurs and Paramètres pages, driven through MainForm.</summary>
public class PagesTests : EssaiBase
{
    /// <summary>
    /// The form is shown, sent to the page and allowed to finish pending UI work before its content
    /// is cast to Page. The caller owns the returned form and closes it.
    /// </summary>
    private static (MainForm, Page) Ouvrir(DonneesApp donnees, string nom)
    {
        var f = new MainForm(donnees);
        f.Show();
        f.Aller(nom);
        Attendre();
        return (f, (Page)Contenu(f));
    }

    /// <summary>
    /// Returns the first Label anywhere under the page whose text starts with debut; First throws
    /// when there is none.
    /// </summary>
    private static string Libelle(Control page, string debut) => Tous(page).OfType<Label>().First(l => l.Text.StartsWith(debut)).Text;

    [Theory]
    // 1,000,000 at 5 % + 100,000 at 12 % = 62,000
    [InlineData("caProduction", "1000000", "caServices", "100000", "IFU estimé", 62000, 0)]
    // 200,000 at 5 % = 10,000: raised to the 30,000 minimum
    [InlineData("caProduction", "200000", "caAuto", "0", "IFU estimé", 30000, 0)]
    [InlineData("tvaCollectee", "100000", "tvaDeductible", "30000", "TVA à payer", 70000, 0)]
    // 10,000 collected − 30,000 deductible: nothing to pay, 20,000 credit to carry
    [InlineData("tvaCollectee", "10000", "tvaDeductible", "30000", "TVA à payer", 0, 20000)]
    public void Les_simulateurs_calculent_pendant_la_saisie(string champ1, string texte1, string champ2, string texte2,
        string resultat, decimal attendu, decimal credit)
    {
        // Each case sets two fields and leaves the page's other inputs at their fresh defaults.
        var (f, page) = Ouvrir(DonneesNeuves(), "Simulateurs");
        // Typed text, not yet validated into Value.
        ((NumericUpDown)Champ(page, champ1)!).Text = texte1;
        ((NumericUpDown)Champ(page, champ2)!).Text = texte2;

        // N2 formats with the current culture, the same way the label is built, so separators
        // match.
        Assert.Equal($"{resultat} : {attendu:N2} DA", Libelle(page, resultat));
        // lblCredit stays empty unless the deductible VAT exceeds the collected VAT.
        Assert.Equal(credit == 0 ? "" : $"Crédit de TVA à reporter : {credit:N2} DA", ((Label)Champ(page, "lblCredit")!).Text);
        // Simulating never adds a declaration.
        Assert.Empty(f.Data.Declarations);
        f.Close();
    }

    [Fact]
    public void Une_regle_enregistree_vaut_pour_les_nouvelles_declarations_seulement()
    {
        var (f, page) = Ouvrir(DonneesNeuves(), "Paramètres");
        // ReglesDe is called on the old declaration before the rate changes; the final assertion
        // shows it keeps the rate of 5.
        var ancienne = new Declaration { Code = "G12", SocieteId = f.Data.Societes[0].Id };
        f.Data.ReglesDe(ancienne);
        f.Data.Declarations.Add(ancienne);

        ((NumericUpDown)Champ(page, "tauxProduction")!).Value = 7;
        var messages = Repondre(() => Cliquer(page, "Enregistrer"));
        f.Close();

        Assert.Contains("Paramètres enregistrés", Assert.Single(messages));
        // Read back from disk, so the check proves the new rule was saved, not just held in
        // memory.
        var relues = DataStore.Charger();
        var nouvelle = new Declaration { Code = "G12", SocieteId = relues.Societes[0].Id };
        // A declaration made after the save gets 7 as the rate of its first G12 line.
        Assert.Equal(7, Modeles.LignesInitiales("G12", relues.ReglesDe(nouvelle))[0].Taux);
        Assert.Equal(5, relues.ReglesDe(relues.Declarations.Single(d => d.Id == ancienne.Id)).TauxIfuProduction);
    }

    [Fact]
    public void Apres_une_restauration_la_fermeture_laisse_les_donnees_restaurees()
    {
        // The backup folder is emptied so that the one manual backup made below is the only
        // manuel_ row.
        if (Directory.Exists(DataStore.DossierSauvegardes)) Directory.Delete(DataStore.DossierSauvegardes, true);
        var (f, page) = Ouvrir(DonneesNeuves(), "Paramètres");
        f.Data.Societes[0].Nom = "Avant";
        // The backup holds "Avant"; the later save puts "Après" on disk, so restoring must bring
        // "Avant" back.
        Assert.Contains("Sauvegarde créée", Assert.Single(Repondre(() => Cliquer(page, "Sauvegarder maintenant"))));
        f.Data.Societes[0].Nom = "Après";
        f.Enregistrer();

        var grille = (DataGridView)Champ(page, "sauvegardes")!;
        // Each grid row carries its backup's FileInfo in Tag.
        var ligne = grille.Rows.Cast<DataGridViewRow>().Single(r => ((FileInfo)r.Tag).Name.StartsWith("manuel_"));
        grille.CurrentCell = ligne.Cells[0];
        // Yes answers the confirmation that the restore asks for.
        var messages = Repondre(() => Cliquer(page, "Restaurer la sélection"), DialogResult.Yes);

        Assert.Contains("Restaurer « manuel_", Assert.Single(messages));
        // The window closed itself (its FormClosing save included) and asks Program.Main to restart.
        Assert.True(f.IsDisposed);
        Assert.True(f.Restauration && f.Deconnexion);
        // The save made while the window closed did not overwrite the restored data.
        Assert.Equal("Avant", DataStore.Charger().Societes[0].Nom);
        // Before restoring, the current data is kept as an avant_restauration_ backup.
        Assert.Contains(DataStore.ListeSauvegardes(), s => s.Name.StartsWith("avant_restauration_"));
    }

    [Fact]
    public void La_recolte_apporte_les_formulaires_du_serveur_et_liste_les_autres()
    {
        StandIn("1.0.0");
        // The forms folder is deleted, so every file counted afterwards was downloaded by this
        // harvest.
        if (Directory.Exists(DataStore.DossierFormulaires)) Directory.Delete(DataStore.DossierFormulaires, true);
        var (f, page) = Ouvrir(DonneesNeuves(), "Documents");

        // The harvest runs asynchronously; the helper waits for its closing message.
        var messages = CliquerEtAttendreMessage(page, "Récolter les PDF");

        // The stand-in holds the three forms the program fills; the others are reported.
        Assert.Contains("3 PDF téléchargé(s) depuis https://updates.example/declaration/files.", Assert.Single(messages));
        Assert.Contains("Échecs :", messages[0]);
        // Names are sorted ordinally, so the check does not depend on the order the file system
        // lists them in.
        Assert.Equal(new[] { "G12.pdf", "G12_bis.pdf", "G50_ter.pdf" },
            Directory.GetFiles(DataStore.DossierFormulaires).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        f.Close();
    }
}
