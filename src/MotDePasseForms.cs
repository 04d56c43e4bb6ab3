using System;
using System.Linq;
using System.Windows.Forms;

namespace DeclarationDGI;

/// <summary>
/// Base des fenêtres de mot de passe : même présentation que UtilisateurEditForm (champs empilés,
/// un large bouton validé par Entrée) et contrôle commun d'un nouveau mot de passe saisi deux fois.
/// </summary>
public abstract class DialogueMotDePasse : FormBase
{
    int _y = 28;   // top of the next row

    protected DialogueMotDePasse(string titre)
    {
        Text = titre;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.White; Font = Theme.F(9.5f); ShowInTaskbar = false;
    }

    protected Label Texte(string texte, System.Drawing.Font police, System.Drawing.Color couleur, int hauteur)
    {
        var l = new Label { Text = texte, Font = police, ForeColor = couleur, Location = new System.Drawing.Point(30, _y), Size = new System.Drawing.Size(380, hauteur) };
        Controls.Add(l); _y += hauteur + 8;
        return l;
    }

    protected TextBox Champ(string etiquette, bool pass = true)
    {
        var t = UiAide.Champ(30, _y + 20, 380, pass);
        Controls.Add(UiAide.Etiq(etiquette, 30, _y)); Controls.Add(t);
        _y += 64;
        return t;
    }

    /// <summary>Le bouton de validation, en bas ; la fenêtre prend sa hauteur.</summary>
    protected BoutonRond Bouton(string texte, Action valider)
    {
        var ok = new BoutonRond(texte, true) { Location = new System.Drawing.Point(30, _y + 4), Size = new System.Drawing.Size(380, 44) };
        ok.Click += (_, _) => valider();
        Controls.Add(ok); AcceptButton = ok;
        ClientSize = new System.Drawing.Size(440, ok.Bottom + 28);
        return ok;
    }

    /// <summary>Null si les deux saisies sont égales et le mot de passe acceptable, sinon le message.</summary>
    protected static string? ErreurNouveau(TextBox mdp, TextBox mdp2) =>
        mdp.Text != mdp2.Text ? "Les deux mots de passe sont différents." : MotsDePasse.Controle(mdp.Text);

    protected void Erreur(string texte) => Loc.Box(texte, Text, MessageBoxButtons.OK, MessageBoxIcon.None);
}

/// <summary>Écran de connexion quand la protection est active.</summary>
public class LoginForm : DialogueMotDePasse
{
    const int EchecsMax = 8;
    readonly DonneesApp _data;
    readonly TextBox txtLogin, txtMdp;
    readonly Label lblErreur;
    readonly BoutonRond ok;
    readonly System.Windows.Forms.Timer _attente = new();
    int _echecs;

    public Utilisateur Connecte { get; private set; } = null!;

    public LoginForm(DonneesApp data) : base("DigiFiscal — Connexion")
    {
        _data = data;
        StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;
        Texte("Connexion", Theme.F(14, System.Drawing.FontStyle.Bold), Theme.Navy, 32);
        txtLogin = Champ("Identifiant", pass: false);
        txtMdp = Champ("Mot de passe");
        lblErreur = Texte("", Theme.F(9.5f), Theme.Red, 20);
        ok = Bouton("Se connecter", Valider);
        // The button stays disabled for a while after a failure; Enter clicks it, so it waits too.
        _attente.Tick += (_, _) => { _attente.Stop(); ok.Enabled = true; };
        Disposed += (_, _) => _attente.Dispose();
    }

    void Valider()
    {
        string login = txtLogin.Text.Trim();
        var u = _data.Utilisateurs.FirstOrDefault(x => x.Actif && string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase));
        if (u != null && MotsDePasse.Verifier(txtMdp.Text, u)) { Connecte = u; DialogResult = DialogResult.OK; return; }
        // After the last allowed failure the dialog closes without OK, and the program ends.
        if (++_echecs >= EchecsMax) { DialogResult = DialogResult.Cancel; return; }
        lblErreur.Text = "Identifiant ou mot de passe incorrect.";
        txtMdp.Clear(); txtMdp.Focus();
        ok.Enabled = false;
        _attente.Interval = 200 * _echecs;
        _attente.Start();
    }
}

/// <summary>Activation de la protection : création du premier compte administrateur.</summary>
public class PremierLancementForm : DialogueMotDePasse
{
    readonly TextBox txtNom, txtLogin, txtMdp, txtMdp2;

    public Utilisateur? Resultat { get; private set; }

    public PremierLancementForm() : base("DigiFiscal — Protéger l'application")
    {
        Texte("Protéger DigiFiscal par mot de passe", Theme.F(13, System.Drawing.FontStyle.Bold), Theme.Navy, 28);
        Texte("Créez le compte administrateur. Dès le prochain lancement, l'identifiant et le mot de passe seront demandés. Conservez bien ce mot de passe.",
            Theme.F(9.5f), Theme.Muted, 54);
        Texte("Compte administrateur", Theme.F(10.5f, System.Drawing.FontStyle.Bold), Theme.Text, 22);
        txtNom = Champ("Nom complet", pass: false);
        txtLogin = Champ("Identifiant (sans espace)", pass: false);
        txtMdp = Champ("Mot de passe (8 caractères min., lettres et chiffres)");
        txtMdp2 = Champ("Confirmer le mot de passe");
        Bouton("Activer la protection", Valider);
    }

    void Valider()
    {
        string login = txtLogin.Text.Trim();
        // Same checks and order as UtilisateurEditForm for a new account.
        string? err =
            string.IsNullOrWhiteSpace(txtNom.Text) ? "Saisissez le nom complet."
            : login.Length < 3 || login.Any(char.IsWhiteSpace) ? "L'identifiant doit faire au moins 3 caractères, sans espace."
            : ErreurNouveau(txtMdp, txtMdp2);
        if (err != null) { Erreur(err); return; }
        var u = new Utilisateur { NomComplet = txtNom.Text.Trim(), Login = login, Role = Role.Administrateur, Actif = true };
        MotsDePasse.Definir(u, txtMdp.Text);
        Resultat = u;
        DialogResult = DialogResult.OK;
    }
}

/// <summary>Nouveau mot de passe d'un compte ; le sien demande aussi le mot de passe actuel.</summary>
public class MotDePasseForm : DialogueMotDePasse
{
    readonly Utilisateur _u;
    readonly TextBox? txtActuel;
    readonly TextBox txtMdp, txtMdp2;

    public MotDePasseForm(Utilisateur u, bool soi) : base("Nouveau mot de passe — " + u.Login)
    {
        _u = u;
        if (soi) txtActuel = Champ("Mot de passe actuel");
        txtMdp = Champ("Nouveau mot de passe (8 caractères min., lettres et chiffres)");
        txtMdp2 = Champ("Confirmer le nouveau mot de passe");
        Bouton("Enregistrer", Valider);
    }

    void Valider()
    {
        string? err = txtActuel != null && !MotsDePasse.Verifier(txtActuel.Text, _u) ? "Le mot de passe actuel est incorrect." : ErreurNouveau(txtMdp, txtMdp2);
        if (err != null) { Erreur(err); return; }
        // The caller saves.
        MotsDePasse.Definir(_u, txtMdp.Text);
        DialogResult = DialogResult.OK;
    }
}

/// <summary>Confirmation d'une action sensible par le mot de passe de l'utilisateur connecté.</summary>
public class ConfirmerMotDePasseForm : DialogueMotDePasse
{
    readonly Utilisateur _u;
    readonly TextBox txtMdp;

    public ConfirmerMotDePasseForm(Utilisateur u, string titre, string message) : base(titre)
    {
        _u = u;
        Texte(message, Theme.F(9.5f), Theme.Text, 40);
        txtMdp = Champ("Votre mot de passe");
        Bouton("Confirmer", Valider);
    }

    void Valider()
    {
        if (!MotsDePasse.Verifier(txtMdp.Text, _u)) { Erreur("Mot de passe incorrect."); return; }
        DialogResult = DialogResult.OK;
    }
}
