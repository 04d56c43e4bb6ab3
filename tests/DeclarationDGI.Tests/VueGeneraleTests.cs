/*
 * Checks that the overview page's counters and its next-deadline cards follow the data. One active
 * company under the regime Reel is paired with one archived company, and declarations are added
 * against the late deadlines computed by Echeances.Calculer. The page is then compared with a
 * fresh computation, and a refresh is shown to release the controls it replaces.
 */
namespace DeclarationDGI.Tests;

public class VueGeneraleTests : EssaiBase
{
    [Fact]
    public void Les_compteurs_et_les_prochaines_echeances_suivent_les_donnees()
    {
        var d = DonneesNeuves();
        d.Societes.Clear();
        var reel = new Contribuable { Nom = "Réel SARL", Regime = Regime.Reel, DateCreation = DateTime.Today.AddMonths(-3) };
        var archivee = new Contribuable { Nom = "Ancienne SARL", Regime = Regime.Reel, Cloturee = true };
        d.Societes.AddRange(new[] { reel, archivee });
        // The test needs at least two late deadlines for the active company, created three months
        // ago.
        var retards = Echeances.Calculer(d, DateTime.Today).Where(e => e.Etat == "En retard").ToList();
        // The first late deadline is filed; a draft leaves the second one late.
        d.Declarations.Add(new Declaration { SocieteId = reel.Id, Code = retards[0].Code, Periode = retards[0].Periode, Statut = "Déposée" });
        d.Declarations.Add(new Declaration { SocieteId = reel.Id, Code = retards[1].Code, Periode = retards[1].Periode, Statut = "Brouillon" });
        // The archived company's paid declaration counts among the filed ones, though the company
        // itself is not counted as managed.
        d.Declarations.Add(new Declaration { SocieteId = archivee.Id, Code = "G50", Periode = "01/2025", Statut = "Payée" });

        using var f = new MainForm(d);
        f.Show();
        Attendre();

        var page = Assert.IsType<VueGeneralePage>(Contenu(f));
        // A counter is the all-digit Label that shares a parent with the Label holding its
        // caption.
        string Nombre(string libelle) => Tous(page).OfType<Label>().First(l => l.Text == libelle)
            .Parent.Controls.OfType<Label>().First(l => l.Text.All(char.IsDigit)).Text;
        var ech = Echeances.Calculer(d, DateTime.Today);
        Assert.Equal(retards.Count - 1, ech.Count(e => e.Etat == "En retard"));
        // Only the active company is counted, the draft is the one to prepare, and the filed and
        // paid declarations make two filed. All counters but the first are padded to two digits.
        Assert.Equal(new[] { "1", "01", "02", ech.Count(e => e.Etat == "Proche").ToString("00"), (retards.Count - 1).ToString("00") },
            new[] { "SOCIÉTÉS GÉRÉES", "À préparer", "Déposées", "Échéances proches", "En retard" }.Select(Nombre));
        // One card per deadline not filed, six at most, in date order: title, company and date, state.
        Assert.Equal(ech.Where(e => e.Etat != "Déposée").Take(6).Select(e => $"{e.Libelle} | {e.Societe.Nom} · {e.Date:dd/MM/yyyy} | {e.Etat}"),
            Tous(page).OfType<Label>().Where(l => l.Text.Contains(" · ")).Select(l => string.Join(" | ", l.Parent.Controls.Cast<Control>().Select(c => c.Text))));
        // A refresh releases what it replaces.
        var ancien = Tous(page).OfType<Label>().First();
        page.Rafraichir();
        // The label read before the refresh is disposed by it.
        Assert.True(ancien.IsDisposed);
        f.Close();
    }
}
