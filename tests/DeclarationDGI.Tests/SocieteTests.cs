/*
 * Checks the company form end to end: exemption and wilaya lookups, adding a company with its
 * commune and contacts, e-mail validation, and the commune kept when the wilaya is left unchanged.
 * Tests that need the commune list first call GarderCommunes, so the form and Geo read the three
 * communes defined here and not a list cached by an earlier test. The saved company then feeds
 * PdfRemplisseur, whose G12 values are read once in French and once after Loc switches to Arabic.
 */
using System.Reflection;

namespace DeclarationDGI.Tests;

public class SocieteTests : EssaiBase
{
    /// <summary>
    /// Two communes of wilaya 22 and one of wilaya 16 are enough to show that choosing a wilaya
    /// filters the commune list.
    /// </summary>
    const string Communes = """
        [
          {"wilaya": 22, "fr": "Sidi Bel Abbès", "ar": "سيدي بلعباس"},
          {"wilaya": 22, "fr": "Telagh", "ar": "تلاغ"},
          {"wilaya": 16, "fr": "Bab El Oued", "ar": "باب الوادي"}
        ]
        """;

    /// <summary>Puts the communes file in the data folder and forgets any list already loaded.</summary>
    static void GarderCommunes()
    {
        // The file goes in the folder that holds DataStore.FichierDb.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(DataStore.FichierDb)!, "communes.json"), Communes);
        // Setting the private static _communes back to null forces the next lookup to read the
        // file just written, not a list cached by an earlier test.
        typeof(Geo).GetField("_communes", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    [Theory]
    [InlineData("ANADE", "ANADE")]
    [InlineData("", null)]
    public void Exo_case_du_formulaire(string code, string? attendu) =>
        Assert.Equal(attendu, Data.Exo.CaseFormulaire(new Contribuable { Exoneration = code }, 2024));

    [Theory]
    [InlineData("sidi bel abbès", 22)]
    [InlineData("El Meniaa", 58)]
    [InlineData("Sidi Bel Abbes", 0)]
    public void Geo_code_de_la_wilaya(string fr, int code) => Assert.Equal(code, Geo.CodeWilaya(fr));

    /// <summary>The company form as "Ajouter une société" shows it, once its lists are loaded.</summary>
    static (MainForm f, SocieteForm fiche) NouvelleFiche(DonneesApp donnees)
    {
        // The communes must be in place before the form is built, since the form fills its lists
        // while it loads.
        GarderCommunes();
        var f = new MainForm(donnees);
        f.Show();
        f.Aller("Mes sociétés");
        f.AjouterSociete();
        // The pause lets the form finish loading its lists before the test reads its fields.
        Attendre(300);
        var fiche = (SocieteForm)Contenu(f);
        ((TextBox)Champ(fiche, "txtNom")!).Text = "SARL Tell";
        return (f, fiche);
    }

    [Fact]
    public void Ajout_d_une_societe_avec_commune_et_contacts_jusqu_au_G12()
    {
        var donnees = DonneesNeuves();
        var (f, fiche) = NouvelleFiche(donnees);
        var wilaya = (ComboBox)Champ(fiche, "cboWilaya")!;
        var commune = (ComboBox)Champ(fiche, "cboCommune")!;
        // Index 21 is Sidi Bel Abbès, as the assertion on s.Wilaya below confirms; choosing it
        // fills the commune list with that wilaya's communes.
        wilaya.SelectedIndex = 21;
        commune.SelectedIndex = commune.Items.Cast<object>().ToList().FindIndex(x => x.ToString() == "Telagh");
        ((TextBox)Champ(fiche, "txtEmail")!).Text = " contact@tell.dz ";
        ((TextBox)Champ(fiche, "txtWhatsApp")!).Text = "0555 12 34 56";
        ((TextBox)Champ(fiche, "txtVilleAr")!).Text = "تلاغ";
        ((TextBox)Champ(fiche, "txtCommuneAr")!).Text = "بلدية تلاغ";

        // Repondre collects the texts of any message boxes; an empty list means the save raised
        // none.
        Assert.Empty(Repondre(() => Cliquer(fiche, "Enregistrer")));
        Attendre();

        var s = donnees.Societes.Single(x => x.Nom == "SARL Tell");
        // The e-mail was typed with surrounding spaces and is stored trimmed, while the WhatsApp
        // number keeps its inner spaces.
        Assert.Equal(("Sidi Bel Abbès", "Telagh", "contact@tell.dz", "0555 12 34 56", "تلاغ", "بلدية تلاغ"),
            (s.Wilaya, s.Commune, s.Email, s.WhatsApp, s.VilleAr, s.CommuneAr));
        // After the save the page shows two IconeContact controls, one for each contact filled in.
        Assert.Equal(2, Tous(Contenu(f)).OfType<IconeContact>().Count());

        var d = new Declaration { Code = "G12", Periode = "2024", SocieteId = s.Id };
        // In French, @DIW holds the wilaya name as stored on the company.
        Assert.Equal("Sidi Bel Abbès", PdfRemplisseur.Valeurs("G12", s, d)["@DIW"].Valeur);
        // Loc is switched globally, so the finally block restores French even if an assertion
        // fails, keeping later tests in French.
        Loc.Definir(true);
        try
        {
            var v = PdfRemplisseur.Valeurs("G12", s, d);
            // In Arabic, @DIW takes the Arabic name from the communes file, and @COMMUNE takes the
            // company's CommuneAr text.
            Assert.Equal(("سيدي بلعباس", "بلدية تلاغ"), (v["@DIW"].Valeur, v["@COMMUNE"].Valeur));
        }
        finally { Loc.Definir(false); }
        f.Close();
    }

    [Fact]
    public void Une_adresse_e_mail_invalide_est_refusee()
    {
        var donnees = DonneesNeuves();
        var (f, fiche) = NouvelleFiche(donnees);
        ((TextBox)Champ(fiche, "txtEmail")!).Text = "contact@tell";

        var textes = Repondre(() => Cliquer(fiche, "Enregistrer"));

        Assert.Contains(textes, t => t.Contains("L'adresse e-mail n'est pas valide."));
        Assert.DoesNotContain(donnees.Societes, x => x.Nom == "SARL Tell");
        // The refused form stays on screen and nothing is added to the list.
        Assert.Same(fiche, Contenu(f));
        f.Dispose();
    }

    [Fact]
    public void Quitter_la_wilaya_sans_la_changer_garde_la_commune_hors_liste()
    {
        var donnees = DonneesNeuves();
        GarderCommunes();
        var s = new Contribuable { Nom = "SARL Tell", Wilaya = "Sidi Bel Abbès", Commune = "Hai Essalam" };
        donnees.Societes.Add(s);
        using var f = new MainForm(donnees);
        f.Show();
        f.ModifierSociete(s);
        Attendre(300);
        var fiche = (SocieteForm)Contenu(f);
        var wilaya = (ComboBox)Champ(fiche, "cboWilaya")!;
        var commune = (ComboBox)Champ(fiche, "cboCommune")!;
        // OnLeave is protected, so it is called through reflection to simulate focus leaving the
        // wilaya box.
        void Quitter() => typeof(Control).GetMethod("OnLeave", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(wilaya, new object[] { EventArgs.Empty });

        Quitter();
        // "Hai Essalam" is not in the communes file, yet it survives because the wilaya did not
        // change.
        Assert.Equal("Hai Essalam", commune.Text);
        // A wilaya typed in, then left, lists its communes and drops the other one.
        wilaya.Text = "Alger";
        Quitter();
        // Alger is wilaya 16, so only Bab El Oued is listed, and the commune box is emptied.
        Assert.Equal(("", "Bab El Oued"), (commune.Text, string.Join(",", commune.Items.Cast<object>())));
    }
}
