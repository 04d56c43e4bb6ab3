/*
 * Two dialogs manage the application's user accounts. UtilisateursForm lists the accounts from the
 * application data, sorted by full name, and opens UtilisateurEditForm to create or edit one. The
 * edit dialog writes into the Utilisateur it receives only once every check passes, then returns
 * OK. The list form then adds the object to the collection if it is new, saves through
 * MainForm.Enregistrer and rebuilds the list. Both forms refuse changes that would leave no active
 * administrator or that would let the signed-in user lock themselves out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DeclarationDGI;

/// <summary>Création / modification d'un compte utilisateur (administrateur seulement).</summary>
public class UtilisateurEditForm : FormBase
{
    readonly Utilisateur _u;
    readonly DonneesApp _data;
    readonly bool _nouveau;
    readonly TextBox txtNom, txtLogin, txtMdp, txtMdp2;
    readonly ComboBox cboRole;
    readonly CheckBox chkActif;

    public UtilisateurEditForm(Utilisateur u, bool nouveau, DonneesApp data)
    {
        _u = u; _data = data; _nouveau = nouveau;
        Text = nouveau ? "Nouvel utilisateur" : "Modifier — " + u.Login;
        // Editing shows no password fields, so the dialog is 130 pixels shorter.
        ClientSize = new System.Drawing.Size(440, nouveau ? 450 : 320);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.White; Font = Theme.F(9.5f); ShowInTaskbar = false;

        txtNom = UiAide.Champ(30, 52, 380);
        txtLogin = UiAide.Champ(30, 116, 380);
        txtMdp = UiAide.Champ(30, 308, 380, pass: true);
        txtMdp2 = UiAide.Champ(30, 372, 380, pass: true);
        cboRole = new ComboBox { Location = new System.Drawing.Point(30, 180), Width = 380, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.F(10.5f) };
        // The role is selected by casting u.Role to an index and read back by casting the index to
        // Role, so this item order must match the enum's numeric values.
        foreach (var r in new[] { Role.Administrateur, Role.Comptable, Role.Operateur }) cboRole.Items.Add(r.Libelle());
        chkActif = new CheckBox { Text = "Compte actif (peut se connecter)", AutoSize = true, Location = new System.Drawing.Point(30, 226) };

        Controls.Add(UiAide.Etiq("Nom complet", 30, 32)); Controls.Add(txtNom);
        Controls.Add(UiAide.Etiq("Identifiant", 30, 96)); Controls.Add(txtLogin);
        Controls.Add(UiAide.Etiq("Rôle", 30, 160)); Controls.Add(cboRole);
        Controls.Add(chkActif);

        txtNom.Text = u.NomComplet; txtLogin.Text = u.Login; cboRole.SelectedIndex = (int)u.Role; chkActif.Checked = u.Actif;

        // Vertical position of the save button: 270 when editing, moved down to 400 under the
        // password fields for a new account.
        int y = 270;
        if (nouveau)
        {
            Controls.Add(new Label { Text = "Rôles : Administrateur = tout · Comptable = tout sauf administration · Opérateur = saisie des brouillons", ForeColor = Theme.Muted, Location = new System.Drawing.Point(30, 256), Size = new System.Drawing.Size(380, 32) });
            Controls.Add(UiAide.Etiq("Mot de passe initial (8 caractères min., lettres et chiffres)", 30, 288)); Controls.Add(txtMdp);
            Controls.Add(UiAide.Etiq("Confirmer le mot de passe", 30, 352)); Controls.Add(txtMdp2);
            y = 400;
        }
        var ok = new BoutonRond("Enregistrer", true) { Location = new System.Drawing.Point(30, y), Size = new System.Drawing.Size(380, 44) };
        ok.Click += (_, _) => Valider();
        Controls.Add(ok); AcceptButton = ok;
    }

    void Valider()
    {
        string login = txtLogin.Text.Trim();
        // SelectedIndex is -1 when nothing is chosen, and Math.Max turns that into role value 0
        // rather than an invalid cast.
        Role role = (Role)Math.Max(0, cboRole.SelectedIndex);
        bool actif = chkActif.Checked;

        // Checks run in order and the first failure wins. The login is compared case-insensitively
        // against every other account, excluded by Id, so "Admin" clashes with an existing "admin"
        // but re-saving the same account does not.
        string? err =
            string.IsNullOrWhiteSpace(txtNom.Text) ? "Saisissez le nom complet."
            : login.Length < 3 || login.Any(char.IsWhiteSpace) ? "L'identifiant doit faire au moins 3 caractères, sans espace."
            : _data.Utilisateurs.Any(x => x.Id != _u.Id && string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase)) ? "Cet identifiant existe déjà."
            : null;

        // Garde-fous de modification (appliqués seulement quand pas de nouveau compte)
        if (err is null && !_nouveau)
        {
            // If no other active administrator exists, this account must stay active and keep the
            // administrator role. For example, the sole administrator unticking "Compte actif"
            // gets the error below.
            bool resteAdmin = _data.Utilisateurs.Any(x => x.Id != _u.Id && x.Actif && x.Role == Role.Administrateur);
            if (!resteAdmin && (!actif || role != Role.Administrateur)) err = "Il doit rester au moins un administrateur actif.";
            else if (_u.Id == Session.Courant?.Id && (!actif || role != _u.Role)) err = "Vous ne pouvez pas désactiver votre propre compte ni changer votre propre rôle.";
        }
        // For a new account the two entries must match first; MotsDePasse.Controle then supplies
        // the error message, and a null result lets the save go ahead.
        if (err is null && _nouveau)
        {
            err = txtMdp.Text != txtMdp2.Text ? "Les deux mots de passe sont différents." : MotsDePasse.Controle(txtMdp.Text);
        }
        if (err != null) { Loc.Box(err, "Utilisateur", MessageBoxButtons.OK, MessageBoxIcon.None); return; }

        // Fields are copied only after validation, so closing the dialog without saving leaves the
        // Utilisateur untouched.
        _u.NomComplet = txtNom.Text.Trim(); _u.Login = login; _u.Role = role; _u.Actif = actif;
        if (_nouveau) MotsDePasse.Definir(_u, txtMdp.Text);
        DialogResult = DialogResult.OK;
    }
}

/// <summary>Gestion des comptes : administrateur seulement (les droits eux-mêmes sont fixés par rôle).</summary>
public class UtilisateursForm : FormBase
{
    readonly MainForm _app;
    readonly ListView liste = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
        MultiSelect = false, Font = Theme.F(10f), BorderStyle = BorderStyle.None
    };

    public UtilisateursForm(MainForm app)
    {
        _app = app;
        Text = "Utilisateurs et droits"; ClientSize = new System.Drawing.Size(860, 480);
        StartPosition = FormStartPosition.CenterParent; BackColor = System.Drawing.Color.White; Font = Theme.F(9.5f); MinimumSize = new System.Drawing.Size(720, 380);
        ShowInTaskbar = false;

        liste.Columns.Add("Nom", 200); liste.Columns.Add("Identifiant", 130);
        liste.Columns.Add("Rôle", 160); liste.Columns.Add("Actif", 70); liste.Columns.Add("Dernière connexion", 170);

        var bas = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(14, 10, 14, 10), BackColor = System.Drawing.Color.White };
        Bouton("Ajouter", Ajouter, 110);
        Bouton("Modifier", Modifier, 110);
        Bouton("Mot de passe…", Reinitialiser, 150);
        Bouton("Supprimer", Supprimer, 120);

        Controls.Add(liste); Controls.Add(bas);
        Remplir();

        BoutonRond Bouton(string t, Action a, int w)
        {
            var b = new BoutonRond(t, false) { Width = w, Margin = new Padding(0, 0, 8, 0) };
            b.Click += (_, _) => a();
            bas.Controls.Add(b);
            return b;
        }
    }

    /// <summary>
    /// Each row's Tag holds its Utilisateur; null when nothing is selected, which makes every
    /// action return early.
    /// </summary>
    Utilisateur? Sel => liste.SelectedItems.Count > 0 ? liste.SelectedItems[0].Tag as Utilisateur : null;

    void Remplir()
    {
        // The selected Id is kept before clearing so that the same account is selected again after
        // the rebuild.
        var id = Sel?.Id;
        liste.Items.Clear();
        foreach (var u in _app.Data.Utilisateurs.OrderBy(x => x.NomComplet))
        {
            // Accounts that have never connected show a dash instead of a date.
            var l = new ListViewItem(new[] { u.NomComplet, u.Login, Loc.T(u.Role.Libelle()), Loc.T(u.Actif ? "Oui" : "Non"), u.DerniereConnexion?.ToString("dd/MM/yyyy HH:mm") ?? "—" }) { Tag = u };
            if (!u.Actif) l.ForeColor = Theme.Muted;
            liste.Items.Add(l);
            if (u.Id == id) l.Selected = true;
        }
    }

    void Ajouter()
    {
        var u = new Utilisateur();
        using var f = new UtilisateurEditForm(u, nouveau: true, _app.Data);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The account joins the collection only on OK, so a cancelled creation leaves no trace.
        _app.Data.Utilisateurs.Add(u);
        _app.Enregistrer(); Remplir();
    }

    void Modifier()
    {
        var u = Sel; if (u == null) return;
        using var f = new UtilisateurEditForm(u, nouveau: false, _app.Data);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The dialog changed the existing object in place, so only saving and refreshing remain.
        _app.Enregistrer(); Remplir();
    }

    void Reinitialiser()
    {
        var u = Sel; if (u == null) return;
        // soi tells the password dialog whether the selected account is the signed-in user's own.
        using var f = new MotDePasseForm(u, soi: u.Id == Session.Courant?.Id);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _app.Enregistrer();
        Loc.Box("Mot de passe modifié.", "Utilisateurs", MessageBoxButtons.OK, MessageBoxIcon.None);
    }

    void Supprimer()
    {
        var u = Sel; if (u == null) return;
        if (u.Id == Session.Courant?.Id) { Loc.Box("Vous ne pouvez pas supprimer votre propre compte.", "Utilisateurs", MessageBoxButtons.OK, MessageBoxIcon.None); return; }
        // An administrator can only be deleted if another active administrator remains, whether or
        // not the account being deleted is itself active.
        if (u.Role == Role.Administrateur && !_app.Data.Utilisateurs.Any(x => x.Id != u.Id && x.Actif && x.Role == Role.Administrateur))
        { Loc.Box("Il doit rester au moins un administrateur actif.", "Utilisateurs", MessageBoxButtons.OK, MessageBoxIcon.None); return; }
        // Confirmation comes last, after both blocking checks, so the user is never asked about a
        // deletion that would be refused.
        if (Loc.Box($"Supprimer le compte « {u.Login} » ?\n\nAstuce : désactivez-le plutôt si la personne peut revenir.", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _app.Data.Utilisateurs.Remove(u);
        _app.Enregistrer(); Remplir();
    }
}
