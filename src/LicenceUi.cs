/*
 * Shows licence refusal messages and the licence window. Refuser offers to open LicenceForm, which
 * runs as a modal dialog. LicenceForm reads its state from Licence through MajStatut, at startup
 * and again after each activation attempt. One path applies a typed key through
 * Licence.AppliquerCode. The other sends the machine id and holder through
 * LicenceEnLigne.ActiverAsync, which passes any key it receives to the same AppliquerCode.
 */
namespace DeclarationDGI;

/// <summary>Messages de licence et ouverture de la fenêtre Licence.</summary>
public static class LicenceUi
{
    public const string MessageEssaiTermine = "Votre période d'essai est terminée : l'application est en consultation seule (sauvegardes et export possibles).";
    public const string MessageSocieteVerrouillee = "Cette société n'est pas incluse dans votre licence Basic (une seule société, régimes IFU et auto-entrepreneur : la plus ancienne société concernée). Passez à l'édition Pro pour gérer toutes vos sociétés.";

    /// <summary>Fenêtre Licence, modale.</summary>
    public static void Ouvrir(IWin32Window owner)
    {
        // A form shown with ShowDialog is not disposed on close, so the using releases it once the
        // dialog returns.
        using var f = new LicenceForm();
        f.ShowDialog(owner);
    }

    /// <summary>Action refusée par la licence : le message, puis la fenêtre Licence si l'utilisateur le veut.</summary>
    public static void Refuser(IWin32Window owner, string message)
    {
        // The question is appended to the caller's message; answering No returns without opening
        // anything.
        if (Loc.Box(message + "\n\nOuvrir la fenêtre Licence ?", "Licence DigiFiscal", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            Ouvrir(owner);
    }
}

/// <summary>Fenêtre Licence : statut, éditions, identifiant du poste, titulaire, clé ou code, activation en ligne.</summary>
public class LicenceForm : FormBase
{
    private const string Titre = "Licence DigiFiscal";
    /// <summary>
    /// Every control has an absolute Location inside the fixed 720 × 648 client area, so moving one
    /// means shifting its neighbours by hand.
    /// </summary>
    private readonly Label lblStatut = new() { AutoSize = true, Font = Theme.F(12, FontStyle.Bold), Location = new Point(28, 62) };
    private readonly Label lblDetail = new() { Location = new Point(28, 90), Size = new Size(664, 40), ForeColor = Theme.Text };
    /// <summary>
    /// Fields, because Activer and ActiverEnLigne read them after construction.
    /// </summary>
    private readonly TextBox txtTitulaire = UiAide.Champ(28, 446, 664);
    private readonly TextBox txtCode = UiAide.Champ(28, 510, 540);
    /// <summary>
    /// A field, because MajStatut relabels it and ActiverEnLigne disables it during a request.
    /// </summary>
    private readonly BoutonRond btnEnLigne = new("Activer en ligne") { Location = new Point(28, 558), Size = new Size(180, 38) };
    private readonly Label lblEnLigne = new() { AutoSize = true, ForeColor = Theme.Muted, Location = new Point(410, 568) };

    public LicenceForm()
    {
        Text = "DigiFiscal — Licence";
        ClientSize = new Size(720, 648);
        // The dialog is not resizable, which keeps the absolute layout intact.
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White; Font = Theme.F(9.5f); ShowInTaskbar = false;

        Controls.Add(new Label { Text = Titre, Font = Theme.F(16, FontStyle.Bold), AutoSize = true, Location = new Point(26, 20) });
        Controls.Add(lblStatut);
        Controls.Add(lblDetail);

        // Editions table: one column per edition.
        var grille = new DataGridView { Location = new Point(28, 136), Size = new Size(664, 168), ReadOnly = true, ScrollBars = ScrollBars.None };
        Theme.StyleGrille(grille);
        grille.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // The first column holds the row labels, so its header is empty.
        grille.Columns.Add("c", "");
        grille.Columns.Add("essai", "Essai");
        grille.Columns.Add("basic", "Basic");
        grille.Columns.Add("pro", "Pro");
        grille.Columns[0].DefaultCellStyle.Font = Theme.F(9, FontStyle.Bold);
        grille.Columns[0].FillWeight = 55;
        string tous = "Tous : réel, réel simplifié, IFU, auto-entrepreneur";
        // These limits and prices are fixed text and are not read from Licence.
        grille.Rows.Add("Sociétés", "Illimitées", "1 société", "Illimitées");
        grille.Rows.Add("Régimes fiscaux", tous, "IFU (forfaitaire) et auto-entrepreneur", tous);
        grille.Rows.Add("Prix", "—", "3 500 DA", "8 500 DA");
        // The régimes row is taller because its text wraps (WrapMode set above).
        grille.Rows[1].Height = 58;
        // Selection is cleared on every change, so the table stays display-only with no
        // highlighted cell.
        grille.SelectionChanged += (_, _) => grille.ClearSelection();
        Controls.Add(grille);
        Controls.Add(new Label { Text = "7 jours avec toutes les fonctions Pro, sans carte ni engagement. Prolongeable 3 × 7 jours sur demande.", ForeColor = Theme.Muted, Location = new Point(28, 310), Size = new Size(664, 36) });

        Controls.Add(UiAide.Etiq("Identifiant de ce poste (à communiquer à ZENTATIX)", 28, 356));
        var txtId = UiAide.Champ(28, 376, 540);
        txtId.ReadOnly = true; txtId.Text = Licence.IdMachine; txtId.Font = Theme.F(11, FontStyle.Bold);
        var copier = new BoutonRond("Copier") { Location = new Point(580, 374), Size = new Size(112, 34) };
        // Copies Licence.IdMachine itself, not the text box. The button's confirmation text stays
        // until the window closes.
        copier.Click += (_, _) => { Clipboard.SetText(Licence.IdMachine); copier.Text = "Copié ✔"; };
        Controls.Add(txtId); Controls.Add(copier);

        Controls.Add(UiAide.Etiq("Titulaire de la licence (nom ou société — utilisé pour l'activation en ligne)", 28, 426));
        // Prefilled from Licence; only ActiverEnLigne writes the edited value back.
        txtTitulaire.Text = Licence.Titulaire;
        Controls.Add(txtTitulaire);

        Controls.Add(UiAide.Etiq("Clé d'activation ou code de prolongation d'essai", 28, 490));
        var activer = new BoutonRond("Activer", true) { Location = new Point(580, 508), Size = new Size(112, 34) };
        activer.Click += (_, _) => Activer();
        Controls.Add(txtCode); Controls.Add(activer);

        btnEnLigne.Click += (_, _) => ActiverEnLigne();
        var acheter = new BoutonRond("Acheter une licence") { Location = new Point(218, 558), Size = new Size(180, 38) };
        acheter.Click += (_, _) => MainForm.Ouvrir("https://zentatix.dz");
        Controls.Add(btnEnLigne); Controls.Add(acheter); Controls.Add(lblEnLigne);

        Controls.Add(new Label { Text = "Contact :", AutoSize = true, ForeColor = Theme.Muted, Location = new Point(28, 614) });
        var site = new Lien("ZENTATIX — zentatix.dz") { Location = new Point(92, 613) };
        site.Click += (_, _) => MainForm.Ouvrir("https://zentatix.dz");
        Controls.Add(site);

        // Runs last, once lblStatut, lblDetail and btnEnLigne all exist.
        MajStatut();
    }

    private void MajStatut()
    {
        // Read once so that the colour, the detail and the button text all describe the same
        // status.
        StatutLicence s = Licence.Statut;
        lblStatut.Text = Licence.Libelle(s);
        lblStatut.ForeColor = s switch
        {
            StatutLicence.Pro => Theme.Green,
            StatutLicence.Basic => Theme.Blue,
            StatutLicence.Essai => Theme.Orange,
            _ => Theme.Red
        };
        // The guarded arm comes before the plain discard, so an expired status with a suspect
        // clock gets the clock message.
        lblDetail.Text = s switch
        {
            StatutLicence.Pro => "Sociétés illimitées, tous les régimes (réel, réel simplifié, IFU, auto-entrepreneur).",
            StatutLicence.Basic => "Une société, régimes IFU et auto-entrepreneur. Pour passer à l'édition Pro, demandez une clé Pro à ZENTATIX.",
            StatutLicence.Essai => string.Format("Essai avec toutes les fonctions Pro : {0} jour(s) restant(s) — prolongations utilisées : {1}/{2}.", Licence.JoursRestants, Licence.ProlongationsUtilisees, Licence.MaxProlongations),
            _ when Licence.HorlogeSuspecte => "L'horloge du poste semble avoir été reculée : activez une licence pour continuer.",
            _ => "Votre période d'essai est terminée. Vous pouvez consulter vos données et faire des sauvegardes ; la création de déclarations et de PDF nécessite une licence."
        };
        // Both labels trigger the same ActiverEnLigne handler.
        btnEnLigne.Text = s is StatutLicence.Pro or StatutLicence.Basic ? "Vérifier en ligne" : "Activer en ligne";
    }

    private void Activer()
    {
        var (ok, message) = Licence.AppliquerCode(txtCode.Text);
        // The code is cleared only on success, so a mistyped code can be corrected in place.
        if (ok) txtCode.Clear();
        MajStatut();
        Loc.Box(message, Titre);
    }

    private async void ActiverEnLigne()
    {
        if (string.IsNullOrWhiteSpace(txtTitulaire.Text))
        {
            Loc.Box("Saisissez d'abord le titulaire de la licence (nom ou société).", Titre);
            txtTitulaire.Focus();
            return;
        }
        // Saved before the request because ActiverAsync sends Licence.Titulaire, not the text box.
        Licence.Titulaire = txtTitulaire.Text;
        // Disabled so a second click cannot start a parallel request while this one is pending.
        btnEnLigne.Enabled = false;
        lblEnLigne.Text = "Connexion au serveur ZENTATIX…";
        // The Ok flag is ignored and the message is shown either way. This await has no
        // ConfigureAwait(false), so the lines after it run back on the UI thread, where the
        // controls can be touched.
        var (_, message) = await LicenceEnLigne.ActiverAsync();
        lblEnLigne.Text = "";
        btnEnLigne.Enabled = true;
        MajStatut();
        Loc.Box(message, Titre);
    }
}
