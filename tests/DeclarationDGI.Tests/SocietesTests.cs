/*
 * Takes one company through its whole life on the Mes sociétés page: adding it, editing every
 * field, archiving, reactivating, opening its declarations, and deleting it with its declarations
 * and attachment folders. Each step is driven through the UI, then checked against the in-memory
 * DonneesApp, the data reloaded by DataStore.Charger, or the controls now on screen. LienDe finds
 * a card's action link by the company label that sits beside it on the card, so the steps keep
 * working after each refresh rebuilds the cards.
 */
using System.Reflection;
using System.Text.Json;

namespace DeclarationDGI.Tests;

public class SocietesTests : EssaiBase
{
    // The link of a company's card on the Mes sociétés page.
    static Lien LienDe(MainForm f, string societe, string texte) =>
        Tous(Contenu(f)).OfType<Lien>().First(l => l.Text.StartsWith(texte) && l.Parent.Controls.OfType<Label>().Any(x => x.Text == societe));

    [Fact]
    public void Une_societe_s_ajoute_se_modifie_s_archive_s_ouvre_et_se_supprime_avec_ses_declarations()
    {
        DonneesApp data = DonneesNeuves();
        using var f = new MainForm(data);
        f.Show();
        f.Aller("Mes sociétés");

        Clic(Tous(Contenu(f)).OfType<Label>().First(l => l.Text == "Ajouter une société"));
        var form = (SocieteForm)Contenu(f);
        ((TextBox)Champ(form, "txtNom")!).Text = "Atlas SARL";
        Cliquer(form, "Enregistrer");
        var atlas = data.Societes.Single(s => s.Nom == "Atlas SARL");
        Assert.IsType<SocietesPage>(Contenu(f));

        // Every field of the form changed (an e-mail is a value any field takes): all copied back.
        Clic(LienDe(f, "Atlas SARL", "Modifier"));
        form = (SocieteForm)Contenu(f);
        // The form edits a private copy _s, not the company itself, so nothing reaches the list
        // until the save succeeds.
        var copie = (Contribuable)Champ(form, "_s")!;
        Assert.NotSame(atlas, copie);
        // Every private control of the form is changed: text boxes get an address-shaped text,
        // check boxes flip, fixed lists take their last item, and editable combos take the field
        // name.
        foreach (var champ in typeof(SocieteForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            switch (champ.GetValue(form))
            {
                case TextBox t: t.Text = champ.Name + "@exemple.dz"; break;
                case CheckBox c: c.Checked = !c.Checked; break;
                case ComboBox { DropDownStyle: ComboBoxStyle.DropDownList } c: c.SelectedIndex = c.Items.Count - 1; break;
                case ComboBox c: c.Text = champ.Name; break;
            }
        Assert.Empty(Repondre(() => Cliquer(form, "Enregistrer")));
        Assert.Equal("txtNom@exemple.dz", atlas.Nom);
        // Regime.AutoEntrepreneur is the last item of the regime list.
        Assert.Equal(Regime.AutoEntrepreneur, atlas.Regime);
        // Equal JSON shows that every property of the edited copy was copied back onto the stored
        // company.
        Assert.Equal(JsonSerializer.Serialize(copie), JsonSerializer.Serialize(atlas));

        // The edit archived it: hidden, then shown with the box, reactivated, archived again.
        string nom = atlas.Nom;
        Assert.True(atlas.Cloturee);
        Assert.DoesNotContain(Tous(Contenu(f)).OfType<Label>(), l => l.Text == nom);
        // A card is kept before the refresh so the test can check that it was released.
        var carte = Tous(Contenu(f)).OfType<CardPanel>().First();
        Trouver<CheckBox>(Contenu(f), "Afficher les sociétés archivées").Checked = true;
        Assert.True(carte.IsDisposed);   // the refresh released the cards it replaced
        Clic(LienDe(f, nom, "Réactiver"));
        Assert.False(atlas.Cloturee);
        Assert.Null(atlas.DateCloture);
        // Archiving asks for confirmation, which is answered Yes.
        Repondre(() => Clic(LienDe(f, nom, "Clôturer / archiver")), DialogResult.Yes);
        Assert.True(atlas.Cloturee);
        Assert.Equal(DateTime.Today, atlas.DateCloture);

        // Its folder opens the declarations filtered on it.
        var autre = data.Societes[0];
        data.Declarations.Add(new Declaration { SocieteId = atlas.Id, Code = "G50", Periode = "10/2026" });
        data.Declarations.Add(new Declaration { SocieteId = autre.Id, Code = "G50", Periode = "09/2026" });
        Clic(LienDe(f, nom, "Ouvrir le dossier"));
        Assert.Equal(atlas.Id, f.FiltreId);
        var grille = (DataGridView)Champ(Assert.IsType<DeclarationsPage>(Contenu(f)), "grille")!;
        // Each row's Tag holds its Declaration, so only atlas's declaration is listed.
        Assert.Equal(new[] { atlas.Id }, grille.Rows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<Declaration>().Select(d => d.SocieteId));

        // Deleted with its declarations and their attachments; the filter lets it go.
        var dossier = Path.Combine(DataStore.DossierJustificatifs, data.Declarations[0].Id.ToString());
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, "recu.pdf"), "%PDF");
        f.ModifierSociete(atlas);
        Repondre(() => Cliquer(Contenu(f), "Supprimer la société"), DialogResult.Yes);
        // Reloading from disk shows the deletion was saved, not only made in memory.
        Assert.Equal(new[] { autre.Id }, DataStore.Charger().Societes.Select(s => s.Id));
        Assert.Equal(new[] { autre.Id }, data.Declarations.Select(d => d.SocieteId));
        Assert.False(Directory.Exists(dossier));
        // The filter on the deleted company is cleared along with it.
        Assert.Null(f.FiltreId);
        f.Close();
    }
}
