/*
 * Tests the users window of a signed-in administrator: adding, editing, resetting the password of,
 * and deleting an account, the refusals that protect one's own account and the last active
 * administrator, and the menu entry shown only to administrators. Each test sets Session.Courant
 * and turns ProtectionActive on before building MainForm, so the form sees a signed-in user. Modal
 * dialogs are driven through Repondre, whose callback answers message boxes and fills the account
 * or password dialog, then clicks Enregistrer from inside that dialog's own loop. Results are
 * checked on data reloaded by DataStore.Charger, so they must have been saved.
 */
namespace DeclarationDGI.Tests;

public class UtilisateursTests : EssaiBase
{
    /// <summary>
    /// The account gets the password "motdepasse1" through MotsDePasse.Definir before it is added,
    /// so it can be verified like any saved account.
    /// </summary>
    static Utilisateur Compte(DonneesApp d, string login, Role role)
    {
        var u = new Utilisateur { Login = login, NomComplet = login, Role = role };
        MotsDePasse.Definir(u, "motdepasse1");
        d.Utilisateurs.Add(u);
        return u;
    }

    /// <summary>The users window of a signed-in administrator, the row of <paramref name="choisi"/> selected.</summary>
    static UtilisateursForm Fenetre(DonneesApp d, Utilisateur admin, Utilisateur? choisi = null)
    {
        // The window reads the signed-in user from Session.Courant, so it has to be set before
        // MainForm is built.
        Session.Courant = admin;
        d.ProtectionActive = true;
        var app = new MainForm(d);
        var f = new UtilisateursForm(app);
        // Disposing the users window also disposes the MainForm created for it, so one using
        // statement in a test frees both.
        f.Disposed += (_, _) => app.Dispose();
        f.Show();
        if (choisi != null) Ligne(f, choisi).Selected = true;
        return f;
    }

    static ListViewItem Ligne(UtilisateursForm f, Utilisateur u) =>
        ((ListView)Champ(f, "liste")!).Items.Cast<ListViewItem>().First(i => i.Tag == u);

    /// <summary>
    /// Fills the account dialog that <paramref name="ouvrir"/> opens and clicks "Enregistrer" from
    /// the dialog's own loop (so a refusal box can be answered); a refused dialog is then closed.
    /// </summary>
    static List<string> Editer(Action ouvrir, Action<Form> saisir) =>
        Repondre(ouvrir, f =>
        {
            // Any other dialog, such as a refusal box, is answered OK.
            if (f is not UtilisateurEditForm e) return DialogResult.OK;
            saisir(e);
            // The click is posted with BeginInvoke so it runs inside the dialog's modal loop,
            // where a refusal box can still be answered. If the save did not close the dialog with
            // OK, setting Cancel closes it so the test can go on.
            e.BeginInvoke((MethodInvoker)(() => { Cliquer(e, "Enregistrer"); if (e.DialogResult != DialogResult.OK) e.DialogResult = DialogResult.Cancel; }));
            // Returning None leaves the dialog open until the posted click closes it.
            return DialogResult.None;
        });

    /// <summary>
    /// The login is always "karim", and the role index equals the enum value, which relies on the
    /// role list following the Role order.
    /// </summary>
    static void Saisir(Form e, string nom, Role role, bool actif, string mdp = "")
    {
        ((TextBox)Champ(e, "txtNom")!).Text = nom;
        ((TextBox)Champ(e, "txtLogin")!).Text = "karim";
        ((ComboBox)Champ(e, "cboRole")!).SelectedIndex = (int)role;
        ((CheckBox)Champ(e, "chkActif")!).Checked = actif;
        ((TextBox)Champ(e, "txtMdp")!).Text = ((TextBox)Champ(e, "txtMdp2")!).Text = mdp;
    }

    [Fact]
    public void L_administrateur_ajoute_modifie_et_supprime_un_compte()
    {
        var d = DonneesNeuves();
        using var f = Fenetre(d, Compte(d, "admin", Role.Administrateur));

        Assert.Empty(Editer(() => Cliquer(f, "Ajouter"), e => Saisir(e, "Karim B.", Role.Comptable, true, "compta2026")));
        var karim = DataStore.Charger().Utilisateurs.Single(u => u.Login == "karim");
        Assert.Equal(("Karim B.", Role.Comptable, true), (karim.NomComplet, karim.Role, karim.Actif));
        Assert.True(MotsDePasse.Verifier("compta2026", karim));

        Ligne(f, d.Utilisateurs.Single(u => u.Login == "karim")).Selected = true;
        Assert.Empty(Editer(() => Cliquer(f, "Modifier"), e => Saisir(e, "Karim Benali", Role.Operateur, false)));
        karim = DataStore.Charger().Utilisateurs.Single(u => u.Login == "karim");
        Assert.Equal(("Karim Benali", Role.Operateur, false), (karim.NomComplet, karim.Role, karim.Actif));
        // The list shows each account's full name, so the edited name replaces the old one.
        Assert.Equal(new[] { "admin", "Karim Benali" }, ((ListView)Champ(f, "liste")!).Items.Cast<ListViewItem>().Select(i => i.Text));

        // An administrator resets another account's password without knowing the current one.
        var reinit = Repondre(() => Cliquer(f, "Mot de passe…"), m =>
        {
            if (m is not MotDePasseForm) return DialogResult.OK;
            // Filling every text box with one value gives the new password and its confirmation;
            // no current password is asked for.
            foreach (var t in Tous(m).OfType<TextBox>()) t.Text = "nouveau2027";
            m.BeginInvoke((MethodInvoker)(() => Cliquer(m, "Enregistrer")));
            return DialogResult.None;
        });
        // Exactly one message box appears, and it confirms the change.
        Assert.Contains("Mot de passe modifié.", Assert.Single(reinit));
        Assert.True(MotsDePasse.Verifier("nouveau2027", DataStore.Charger().Utilisateurs.Single(u => u.Login == "karim")));

        // The deletion asks for confirmation, quoting the login, and is answered Yes.
        Assert.Contains("Supprimer le compte « karim »", Assert.Single(Repondre(() => Cliquer(f, "Supprimer"), DialogResult.Yes)));
        Assert.Equal("admin", Assert.Single(DataStore.Charger().Utilisateurs).Login);
    }

    [Theory]
    [InlineData("Supprimer", true, "Vous ne pouvez pas supprimer votre propre compte.")]
    [InlineData("Désactiver", true, "Vous ne pouvez pas désactiver votre propre compte ni changer votre propre rôle.")]
    [InlineData("Comptable", false, "Il doit rester au moins un administrateur actif.")]
    public void Son_propre_compte_et_le_dernier_administrateur_actif_sont_gardes(string action, bool autreAdmin, string refus)
    {
        var d = DonneesNeuves();
        var moi = Compte(d, "admin", Role.Administrateur);
        if (autreAdmin) Compte(d, "second", Role.Administrateur);
        using var f = Fenetre(d, moi, choisi: moi);

        var textes = action == "Supprimer"
            ? Repondre(() => Cliquer(f, "Supprimer"), DialogResult.Yes)
            : Editer(() => Cliquer(f, "Modifier"), e =>
            {
                if (action == "Désactiver") ((CheckBox)Champ(e, "chkActif")!).Checked = false;
                else ((ComboBox)Champ(e, "cboRole")!).SelectedIndex = (int)Role.Comptable;
            });

        // Exactly one refusal box appears, and afterwards the account is still listed, still an
        // administrator, and still active.
        Assert.Contains(refus, Assert.Single(textes));
        Assert.Contains(moi, d.Utilisateurs);
        Assert.Equal((Role.Administrateur, true), (moi.Role, moi.Actif));
    }

    [Theory]
    [InlineData(Role.Administrateur, true)]
    [InlineData(Role.Comptable, false)]
    public void Seul_l_administrateur_a_l_entree_Utilisateurs_et_droits(Role role, bool permise)
    {
        var d = DonneesNeuves();
        Session.Courant = Compte(d, "moi", role);
        d.ProtectionActive = true;
        using var f = new MainForm(d);
        // The "Utilisateurs et droits…" entry of the Fichier menu is enabled only for an
        // administrator.
        Assert.Equal(permise, Entree(f, "&Fichier", "Utilisateurs et droits…").Enabled);
    }
}
