/*
 * Tests for persistence through DataStore: a full save and reload when MainForm closes, loading
 * without the encryption key file, migrating the old donnees.json, and the daily and manual
 * backups. Dossier is the folder of the database file, where cle.bin, the migrated JSON and the
 * set-aside unreadable databases are all found. Every test starts from DonneesNeuves, and the key
 * test moves the real key back even after it has loaded without it.
 */
using System.Text.Json;

namespace DeclarationDGI.Tests;

public class DonneesTests : EssaiBase
{
    static string Dossier => Path.GetDirectoryName(DataStore.FichierDb)!;

    [Fact]
    public void Quitter_puis_relancer_rend_toute_la_base_chiffree_illisible_sans_sa_cle()
    {
        // The data fills many kinds of fields: nested lines, payments, a copy of the rules, a user
        // with a password and protection on. A comparison of the whole object then fails if any of
        // them is lost.
        var d = DonneesNeuves();
        var s = new Contribuable { Nom = "SARL Bis", NIF = "000116001234567", Regime = Regime.Forfaitaire, WhatsApp = "0661234567", DateCreation = DateTime.Today.AddDays(1) };
        d.Societes.Add(s);
        d.Parametres.MinimumIfu = 31_000;
        d.Declarations.Add(new Declaration
        {
            SocieteId = s.Id, Code = "G12", Regime = Regime.Forfaitaire, Periode = "2026", Total = 1234.5m, Statut = "Déposée", Regles = d.Parametres.Copie(),
            Lignes = { new LigneMontant { Libelle = "Production", Famille = "IFU", Base = 24_690, Taux = 5, Montant = 1234.5m, Exonere = 10 } },
            Reglements = { new Reglement { Mode = "Chèque", NumeroCheque = "0042" } },
        });
        var u = new Utilisateur { Login = "admin", NomComplet = "Admin", Role = Role.Administrateur };
        MotsDePasse.Definir(u, "motdepasse1");
        d.Utilisateurs.Add(u);
        d.ProtectionActive = true;

        using (var f = new MainForm(d)) { f.Show(); f.Close(); }   // quitting saves
        // Comparing the serialized JSON of both objects makes every field, lists included, part of
        // the equality.
        Assert.Equal(JsonSerializer.Serialize(d), JsonSerializer.Serialize(DataStore.Charger()));   // as Program.Main reads it

        var cle = Path.Combine(Dossier, "cle.bin");
        // Without cle.bin, Charger shows one message, returns fresh data holding only "Ma
        // société", and sets the unreadable database aside as donnees_illisible_*.db.
        File.Move(cle, cle + ".vraie");
        DonneesApp sansCle = null!;
        var textes = Repondre(() => sansCle = DataStore.Charger());
        // Any cle.bin present at this point is deleted first, because File.Move throws when the
        // target file already exists.
        File.Delete(cle);
        File.Move(cle + ".vraie", cle);
        Assert.Contains("La base de données est illisible", Assert.Single(textes));
        Assert.Equal("Ma société", Assert.Single(sansCle.Societes).Nom);
        Assert.Single(Directory.GetFiles(Dossier, "donnees_illisible_*.db"));
    }

    [Fact]
    public void Un_ancien_donnees_json_est_migre_puis_renomme()
    {
        DonneesNeuves();
        var json = Path.Combine(Dossier, "donnees.json");
        // The old format has one top-level "Contribuable" and declarations with no SocieteId.
        File.WriteAllText(json, """{"Contribuable":{"Nom":"Ancienne SARL"},"Declarations":[{"Code":"G50 ter","Periode":"03/2024"}]}""");

        var d = DataStore.Charger();

        var s = Assert.Single(d.Societes);
        // The migrated company comes out with ASalaries set to true, and its declaration is linked
        // to it through SocieteId.
        Assert.Equal(("Ancienne SARL", true), (s.Nom, s.ASalaries));
        Assert.Equal(s.Id, Assert.Single(d.Declarations).SocieteId);
        Assert.False(File.Exists(json));
        Assert.True(File.Exists(json + ".migre"));
        // The second load no longer sees donnees.json, because it was renamed to .migre, so the
        // company must come from the database.
        Assert.Equal("Ancienne SARL", DataStore.Charger().Societes[0].Nom);   // now from the database
    }

    [Fact]
    public void Sauvegarde_automatique_du_jour_et_sauvegarde_manuelle()
    {
        var d = DonneesNeuves();
        // The backups folder is emptied so the backup counts below are exact.
        if (Directory.Exists(DataStore.DossierSauvegardes)) Directory.Delete(DataStore.DossierSauvegardes, true);
        DataStore.Enregistrer(d);   // the database is created: nothing to copy yet
        Assert.Empty(DataStore.ListeSauvegardes());

        d.Societes[0].Nom = "Avant";
        DataStore.Enregistrer(d);
        // The first save over an existing database writes auto_yyyyMMdd.bak for today.
        var auto = Path.Combine(DataStore.DossierSauvegardes, $"auto_{DateTime.Now:yyyyMMdd}.bak");
        var copie = File.ReadAllBytes(auto);
        DataStore.Enregistrer(d);
        Assert.Equal(copie, File.ReadAllBytes(auto));   // later saves of the day leave it alone

        using var f = new MainForm(d);
        Assert.Contains("Sauvegarde créée dans le dossier Sauvegardes.", Assert.Single(Repondre(Entree(f, "&Fichier", "Sauvegarder maintenant").PerformClick)));
        // The part of each file name before '_' shows there is one automatic and one manual
        // backup.
        Assert.Equal(new[] { "auto", "manuel" }, DataStore.ListeSauvegardes().Select(x => x.Name.Split('_')[0]).OrderBy(x => x));
    }
}
