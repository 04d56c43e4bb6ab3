/*
 * Drives the password dialogs: the first-launch dialog that enables protection, the login dialog,
 * the password change and the disable confirmation. Each dialog is filled by Saisir from inside
 * Repondre's handler, and the tests check the messages shown, the Deconnexion flag and what
 * DataStore reloads from disk. Every account shares the password Mdp. The login throttling is
 * measured as the time Saisir waits before the accept button becomes enabled.
 */
using System.Diagnostics;

namespace DeclarationDGI.Tests;

/// <summary>Password protection: enabling, login, own password change, disabling.</summary>
public class ProtectionTests : EssaiBase
{
    /// <summary>
    /// Both values pass the rules the refusal theory checks: at least 8 characters, with a letter
    /// and a digit.
    /// </summary>
    const string Mdp = "Secret123", Nouveau = "Nouveau456";

    /// <summary>Waits until the dialog's button is usable, fills its text boxes in order and
    /// clicks the button; returns the milliseconds waited.</summary>
    static long Saisir(Form f, params string[] valeurs)
    {
        var b = (Button)f.AcceptButton;
        var chrono = Stopwatch.StartNew();
        while (!b.Enabled && chrono.ElapsedMilliseconds < 5000) Attendre(20);
        long attendu = chrono.ElapsedMilliseconds;
        // Text boxes are taken in control order, and values are matched to them by position.
        var champs = Tous(f).OfType<TextBox>().ToList();
        for (int i = 0; i < valeurs.Length; i++) champs[i].Text = valeurs[i];
        b.PerformClick();
        return attendu;
    }

    static Utilisateur Compte(string login, bool actif = true)
    {
        var u = new Utilisateur { Login = login, NomComplet = "Nom " + login, Role = Role.Administrateur, Actif = actif };
        // Every account gets Mdp as its password.
        MotsDePasse.Definir(u, Mdp);
        return u;
    }

    /// <summary>Protected data saved with one administrator, signed in; the main window open.</summary>
    static MainForm Connecter()
    {
        var d = DonneesNeuves();
        d.ProtectionActive = true;
        d.Utilisateurs.Add(Compte("admin"));
        // Saved before signing in, so later reloads compare against this state on disk.
        DataStore.Enregistrer(d);
        // The session is opened as this administrator, as a successful login would.
        Session.Courant = d.Utilisateurs[0];
        var f = new MainForm(d);
        f.Show(); Attendre();
        return f;
    }

    /// <summary>Drives the dialog of type <typeparamref name="T"/> with <paramref name="remplir"/>;
    /// every message box is answered with OK.</summary>
    static List<string> Repondre<T>(Action action, Action<T> remplir) where T : Form =>
        Repondre(action, f =>
        {
            // Any other form, such as a message box, is answered with OK.
            if (f is not T dlg) return DialogResult.OK;
            // Mono does not re-enter a timer's Tick: the tries run after it, so that the timer
            // can answer the message boxes they open.
            f.BeginInvoke(new Action(() => remplir(dlg)));
            // None keeps the dialog open while remplir runs on it.
            return DialogResult.None;
        });

    [Fact]
    public void Activer_la_protection_enregistre_un_administrateur()
    {
        var d = DonneesNeuves();
        using var f = new MainForm(d);
        f.Show(); Attendre();

        var textes = Repondre<PremierLancementForm>(Entree(f, "&Fichier", "Protéger l'application par mot de passe…").PerformClick,
            f => Saisir(f, "Amina Benali", " amina ", Mdp, Mdp));

        Assert.Contains("Protection activée", Assert.Single(textes));
        // Enabling protection ends the session, so the user must sign in.
        Assert.True(f.Deconnexion);
        var relu = DataStore.Charger();
        Assert.True(relu.ProtectionActive);
        var u = Assert.Single(relu.Utilisateurs);
        Assert.Equal(("Amina Benali", "amina", Role.Administrateur, true), (u.NomComplet, u.Login, u.Role, u.Actif));
        Assert.True(MotsDePasse.Verifier(Mdp, u));
    }

    [Theory]
    [InlineData(" ", "amina", Mdp, Mdp, "Saisissez le nom complet.")]
    [InlineData("Amina", "am", Mdp, Mdp, "L'identifiant doit faire au moins 3 caractères, sans espace.")]
    [InlineData("Amina", "am ina", Mdp, Mdp, "L'identifiant doit faire au moins 3 caractères, sans espace.")]
    [InlineData("Amina", "amina", Mdp, "Secret124", "Les deux mots de passe sont différents.")]
    [InlineData("Amina", "amina", "Sec123", "Sec123", "Le mot de passe doit contenir au moins 8 caractères.")]
    [InlineData("Amina", "amina", "abcdefghij", "abcdefghij", "Le mot de passe doit contenir au moins une lettre et un chiffre.")]
    public void Activer_la_protection_refuse_un_compte_invalide(string nom, string login, string mdp, string mdp2, string message)
    {
        var d = DonneesNeuves();
        using var f = new MainForm(d);
        f.Show(); Attendre();

        var textes = Repondre<PremierLancementForm>(Entree(f, "&Fichier", "Protéger l'application par mot de passe…").PerformClick, dlg =>
        {
            Saisir(dlg, nom, login, mdp, mdp2);
            // After the refused try, the dialog is cancelled so the test can go on.
            dlg.DialogResult = DialogResult.Cancel;
        });

        Assert.Contains(message, Assert.Single(textes));
        Assert.False(f.Deconnexion);
        // A refused account leaves no user and no protection, neither in memory nor on disk.
        Assert.Empty(d.Utilisateurs);
        Assert.False(DataStore.Charger().ProtectionActive);
    }

    [Fact]
    public void La_connexion_refuse_un_mauvais_mot_de_passe_et_un_compte_desactive()
    {
        var d = DonneesNeuves();
        d.Utilisateurs.Add(Compte("admin"));
        d.Utilisateurs.Add(Compte("ancien", actif: false));
        using var login = new LoginForm(d);
        var etats = new List<(DialogResult, bool, string)>();
        DialogResult res = DialogResult.None;

        Repondre<LoginForm>(() => res = login.ShowDialog(), f =>
        {
            // A wrong password and a disabled account both get the same refusal. The third try
            // succeeds with the login in capitals, so the login match ignores case.
            foreach (var (id, mdp) in new[] { ("admin", "Mauvais123"), ("ancien", Mdp), ("ADMIN", Mdp) })
            {
                Saisir(f, id, mdp);
                // Records the dialog result, whether the accept button is enabled, and the last
                // label's text after each try.
                etats.Add((f.DialogResult, f.AcceptButton is Button { Enabled: true }, Tous(f).OfType<Label>().Last().Text));
            }
        });

        const string refus = "Identifiant ou mot de passe incorrect.";
        // After each failure the dialog stays open and its button is disabled until the delay
        // ends.
        Assert.Equal(new[] { (DialogResult.None, false, refus), (DialogResult.None, false, refus) }, etats.Take(2));
        Assert.Equal(DialogResult.OK, res);
        Assert.Equal("admin", login.Connecte.Login);
    }

    [Fact]
    public void La_connexion_attend_plus_a_chaque_echec_et_se_ferme_apres_8()
    {
        var d = DonneesNeuves();
        d.Utilisateurs.Add(Compte("admin"));
        using var login = new LoginForm(d);
        var attentes = new List<long>();
        DialogResult res = DialogResult.None;

        Repondre<LoginForm>(() => res = login.ShowDialog(), f =>
        {
            // Eight failed tries; the eighth makes the dialog close with Cancel.
            for (int i = 0; i < 8; i++) attentes.Add(Saisir(f, "inconnu", Mdp));
        });

        Assert.Equal(DialogResult.Cancel, res);
        Assert.Null(login.Connecte);
        // Each wait is strictly longer than the one before.
        for (int i = 0; i < 7; i++) Assert.True(attentes[i + 1] > attentes[i], string.Join(", ", attentes));
    }

    [Fact]
    public void Changer_son_mot_de_passe_demande_le_mot_de_passe_actuel()
    {
        using var f = Connecter();

        var textes = Repondre<MotDePasseForm>(Entree(f, "&Fichier", "Changer mon mot de passe…").PerformClick,
            f => { Saisir(f, "Mauvais123", Nouveau, Nouveau); Saisir(f, Mdp, Nouveau, Nouveau); });

        Assert.Equal(2, textes.Count);
        Assert.Contains("Le mot de passe actuel est incorrect.", textes[0]);
        Assert.Contains("Votre mot de passe a été modifié.", textes[1]);
        var u = DataStore.Charger().Utilisateurs[0];
        Assert.True(MotsDePasse.Verifier(Nouveau, u));
        Assert.False(MotsDePasse.Verifier(Mdp, u));
    }

    [Fact]
    public void Desactiver_la_protection_demande_le_mot_de_passe()
    {
        using var f = Connecter();

        var textes = Repondre<ConfirmerMotDePasseForm>(Entree(f, "&Fichier", "Désactiver la protection par mot de passe…").PerformClick,
            f => { Saisir(f, "Mauvais123"); Saisir(f, Mdp); });

        Assert.Equal(2, textes.Count);
        Assert.Contains("Mot de passe incorrect.", textes[0]);
        Assert.Contains("Protection désactivée", textes[1]);
        Assert.True(f.Deconnexion);
        var relu = DataStore.Charger();
        Assert.False(relu.ProtectionActive);
        // Disabling protection keeps the user account.
        Assert.Single(relu.Utilisateurs);
    }
}
