/*
 * Checks what startup leaves on screen: after Loc.Charger, Licence.Initialiser and a fresh data
 * set, the main window has its eight navigation buttons in order, the content panel holds only the
 * general view, and the licence label shows the trial.
 */
namespace DeclarationDGI.Tests;

public class DemarrageTests : EssaiBase
{
    [Fact]
    public void Demarrage_ouvre_la_fenetre_principale_sur_la_vue_generale()
    {
        // What Program.Main runs before Application.Run.
        Loc.Charger();
        Licence.Initialiser();
        DonneesApp donnees = DonneesNeuves();
        using var f = new MainForm(donnees);
        f.Show();
        // Attendre lets queued window messages run before the form's private fields are read
        // through Champ.
        Attendre();

        var pages = (Dictionary<string, Page>)Champ(f, "_pages")!;
        var nav = (Dictionary<string, Button>)Champ(f, "_nav")!;
        Assert.Equal(new[] { "Vue générale", "Mes sociétés", "Déclarations", "Paiements", "Échéances", "Documents", "Simulateurs", "Paramètres" }, nav.Keys);
        // The content panel must hold exactly one control, and it must be the general view page.
        Assert.IsType<VueGeneralePage>(Assert.Single(((Panel)Champ(f, "contenu")!).Controls.Cast<Control>()));
        Assert.Contains("Essai", ((Label)Champ(f, "_lblLicence")!).Text);
        f.Close();
    }
}
