/*
 * Edits one Contribuable (a société) in a dialog built from stacked white cards of labelled
 * fields, filled from the object when the form is built and written back only when Valider passes
 * its checks. The form never closes itself: the caller listens to Termine, which carries false for
 * Annuler and true for a save or a confirmed deletion, and reads Supprimer to tell those two
 * apart. The wilaya and commune combos hold ItemGeo entries that may show Arabic labels, while
 * ValeurFr turns the shown text back into the French value that is stored. The commune list is
 * rebuilt from the chosen wilaya once Geo data has loaded in the Load handler. The régime combo is
 * checked against Licence.RegimeAutorise both when it changes, reverting to regimePrec, and again
 * on save.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DeclarationDGI.Data;

namespace DeclarationDGI;

/// <summary>Fiche d'une société : identité fiscale, rattachement et régime.</summary>
public class SocieteForm : FormBase
{
    /// <summary>
    /// The object being edited, changed in place; its properties are only assigned in Valider after
    /// every check passes, so Annuler leaves it untouched.
    /// </summary>
    private readonly Contribuable _s;
    /// <summary>
    /// Together with _regimeInitial, decides the licence rule: an existing société may keep a
    /// régime the licence refuses only if it already had it.
    /// </summary>
    private readonly bool _nouveau;
    /// <summary>
    /// Régime as it was when the form opened, compared by Regime_Change and Valider to tolerate an
    /// existing société's current régime.
    /// </summary>
    private readonly Regime _regimeInitial;

    // Identité fiscale
    private readonly TextBox txtNom = new();
    private readonly TextBox txtNif = new();
    private readonly TextBox txtNis = new();
    private readonly TextBox txtNin = new();
    private readonly TextBox txtArticle = new();
    private readonly TextBox txtActivite = new();
    private readonly TextBox txtDateDebut = new();
    private readonly TextBox txtAdrActivite = new();
    private readonly TextBox txtAdrDomicile = new();
    // Rattachement
    private readonly TextBox txtStructure = new();
    private readonly TextBox txtRecette = new();
    private readonly TextBox txtBP = new();
    private readonly TextBox txtTel = new();
    private readonly TextBox txtEmail = new(), txtWhatsApp = new(), txtVilleAr = new(), txtCommuneAr = new();
    private readonly TextBox txtCodeActivite = new();
    private readonly CheckBox chkSalaries = new() { AutoSize = true, Text = "L'entreprise emploie des salariés (G50 ter trimestrielle + volet salaires de la G12 bis)" };
    private readonly CheckBox chkCloturee = new() { AutoSize = true, Text = "Société clôturée (archivée) : retirée des échéances, notifications et nouvelles déclarations" };
    private readonly CheckBox chkNouveau = new() { AutoSize = true, Text = "Nouveau contribuable (activité débutée) : pas de G12, seulement la G12 bis (art. 3 bis CPF)" };
    /// <summary>
    /// Editable DropDown rather than DropDownList, so a wilaya or commune can still be typed freely
    /// when the Geo lists are empty.
    /// </summary>
    private readonly ComboBox cboWilaya = new() { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly ComboBox cboCommune = new() { DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    /// <summary>
    /// Stays empty unless the Load handler finds the commune list unavailable, in which case it
    /// shows that free entry remains possible.
    /// </summary>
    private readonly Label lblGeo = new() { AutoSize = true, ForeColor = Theme.Muted, Text = "" };

    /// <summary>Élément de liste géographique : valeur française et libellé affiché.</summary>
    private sealed class ItemGeo
    {
        /// <summary>
        /// Fr is the French name stored in the Contribuable; Aff is what the combo shows, since
        /// ToString returns it.
        /// </summary>
        public string Fr = "";
        public string Aff = "";
        public override string ToString() => Aff;
    }

    /// <summary>
    /// Gives the label to display for a French name: unchanged when the interface is not Arabic or
    /// the name is blank (null becomes ""). A wilaya is looked up by its 1-based code, so code 3
    /// reads WilayasAr[2], and an unknown name (code 0) falls back to the French text. A commune
    /// goes through Geo.EnArabe with its wilaya as context.
    /// </summary>
    private static string Aff(string fr, string? wilayaFr, bool wilaya)
    {
        if (!Loc.Ar || string.IsNullOrWhiteSpace(fr)) return fr ?? "";
        if (wilaya)
        {
            int code = Geo.CodeWilaya(fr);
            return code > 0 ? Geo.WilayasAr[code - 1] : fr;
        }
        return Geo.EnArabe(fr, wilayaFr);
    }

    /// <summary>
    /// Reverse of Aff: returns the French name of the item whose shown label equals the trimmed
    /// text exactly, or whose French name matches it ignoring case; text matching no item is
    /// returned as typed, so free entries are kept.
    /// </summary>
    private static string ValeurFr(ComboBox cbo)
    {
        string t = (cbo.Text ?? "").Trim();
        foreach (object? o in cbo.Items)
            if (o is ItemGeo g && (g.Aff == t || string.Equals(g.Fr, t, StringComparison.CurrentCultureIgnoreCase))) return g.Fr;
        return t;
    }
    /// <summary>
    /// The selected index is cast straight to Regime here and in Valider, so the items must be
    /// added in the order of the enum's numeric values.
    /// </summary>
    private readonly ComboBox cboRegime = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox cboExo = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    // Codes et libellés d'exonération (même ordre que la liste).
    private static readonly string[] CodesExo = Exo.Codes;
    /// <summary>
    /// Parallel arrays: the index selected in cboExo is the index of the code stored in
    /// Exoneration.
    /// </summary>
    private static readonly string[] LibellesExo = Exo.Libelles;

    /// <summary>
    /// Set only after the delete confirmation; needed because deleting and saving both raise
    /// Termine(true).
    /// </summary>
    public bool Supprimer { get; private set; }
    /// <summary>
    /// Raised with true after a successful save or a confirmed deletion, and with false on Annuler.
    /// </summary>
    public event Action<bool>? Termine;

    public SocieteForm(Contribuable s, bool nouveau, bool supprimable)
    {
        _s = s; _nouveau = nouveau; _regimeInitial = s.Regime;
        Text = nouveau ? "Ajouter une société" : "Modifier la société";
        Size = new Size(700, 760); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = Theme.F(9.5f);
        BackColor = Theme.Bg;

        // En-tête
        var entete = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
        // Draws a one-pixel bottom border under the header.
        entete.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawLine(p, 0, entete.Height - 1, entete.Width, entete.Height - 1); };
        entete.Controls.Add(new Label { Text = Text, Font = Theme.F(16, FontStyle.Bold), AutoSize = true, Location = new Point(28, 16) });
        lblGeo.Location = new Point(28, 52);
        entete.Controls.Add(lblGeo);

        // Corps sous forme de cartes empilées
        var defilement = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
        // Grows with the cards inside the scrolling panel; its left and right padding are set by
        // Centrer to centre the content.
        var centre = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, BackColor = Theme.Bg };
        var pile = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Theme.Bg };
        pile.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Builds one bordered card with a title, a subtitle and a two-column grid, appends it to
        // pile and returns the grid for AjouterChamp. The grid is added before the header because
        // WinForms docks the last-added control first, which puts the header above the grid.
        TableLayoutPanel Carte(string titre, string sous)
        {
            var carte = new Panel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                BackColor = Color.White, Padding = new Padding(28, 22, 28, 16), Margin = new Padding(0, 0, 0, 18) };
            carte.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawRectangle(p, 0, 0, carte.Width - 1, carte.Height - 1); };
            var entete = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            entete.Controls.Add(new Label { Text = titre, Font = Theme.F(12f, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(0, 0) });
            entete.Controls.Add(new Label { Text = sous, Font = Theme.F(9), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(1, 28) });
            var grille = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Color.White };
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            carte.Controls.Add(grille); carte.Controls.Add(entete);
            pile.Controls.Add(carte);
            return grille;
        }

        // AjouterChamp arguments are column, row and an optional column span; a span of 2 fills
        // the whole card width.
        var gIdentite = Carte("Identité", "Raison sociale et identifiants fiscaux");
        AjouterChamp(gIdentite, "Nom / Raison sociale", txtNom, 0, 0, 2);
        AjouterChamp(gIdentite, "NIF", txtNif, 0, 1);
        AjouterChamp(gIdentite, "NIS", txtNis, 1, 1);
        AjouterChamp(gIdentite, "NIN (identification nationale)", txtNin, 0, 2);
        AjouterChamp(gIdentite, "Numéro d'article d'imposition", txtArticle, 1, 2);

        var gActivite = Carte("Activité", "Nature, début et exonération éventuelle");
        AjouterChamp(gActivite, "Activité(s) exercée(s)", txtActivite, 0, 0, 2);
        AjouterChamp(gActivite, "Date de début d'activité", txtDateDebut, 0, 1);
        AjouterChamp(gActivite, "Activité exonérée", cboExo, 1, 1);
        AjouterChamp(gActivite, "Code activité (G50 ter, 9 caractères)", txtCodeActivite, 0, 2);

        var gCoordonnees = Carte("Coordonnées", "Adresses et contact");
        AjouterChamp(gCoordonnees, "Adresse du lieu d'exercice de l'activité", txtAdrActivite, 0, 0, 2);
        AjouterChamp(gCoordonnees, "Adresse du domicile du contribuable", txtAdrDomicile, 0, 1, 2);
        AjouterChamp(gCoordonnees, "Numéro de téléphone", txtTel, 0, 2);

        var gBP = Carte("Business Partner", "Référence BP, e-mail, WhatsApp et adresse en arabe");
        AjouterChamp(gBP, "Business Partner (BP)", txtBP, 0, 0, 2);
        AjouterChamp(gBP, "E-mail", txtEmail, 0, 1, icone: new IconeContact(false, () => txtEmail.Text));
        AjouterChamp(gBP, "WhatsApp", txtWhatsApp, 1, 1, icone: new IconeContact(true, () => txtWhatsApp.Text));
        AjouterChamp(gBP, "Ville (en arabe)", txtVilleAr, 0, 2);
        AjouterChamp(gBP, "Commune (en arabe)", txtCommuneAr, 1, 2);

        var gRattachement = Carte("Rattachement fiscal", "Régime et en-tête des formulaires DGI");
        AjouterChamp(gRattachement, "Régime fiscal", cboRegime, 0, 0, 2);
        AjouterChamp(gRattachement, "DIW de (wilaya)", cboWilaya, 0, 1);
        AjouterChamp(gRattachement, "Structure", txtStructure, 1, 1);
        AjouterChamp(gRattachement, "Recette des impôts de", txtRecette, 0, 2);
        AjouterChamp(gRattachement, "Commune de", cboCommune, 1, 2);

        var gOptions = Carte("Options", "Situation particulière du contribuable");
        // Check boxes are not wrapped by AjouterChamp, so they are styled here and each spans both
        // grid columns.
        foreach (var c in new[] { chkSalaries, chkNouveau, chkCloturee })
        {
            c.Font = Theme.F(10); c.ForeColor = Theme.Text; c.BackColor = Color.White; c.Margin = new Padding(2, 4, 0, 8);
        }
        gOptions.Controls.Add(chkSalaries, 0, 0); gOptions.SetColumnSpan(chkSalaries, 2);
        gOptions.Controls.Add(chkNouveau, 0, 1); gOptions.SetColumnSpan(chkNouveau, 2);
        gOptions.Controls.Add(chkCloturee, 0, 2); gOptions.SetColumnSpan(chkCloturee, 2);

        // Valeurs — listes géographiques : toutes les wilayas, puis les communes de la wilaya
        txtNom.Text = s.Nom; txtNif.Text = s.NIF; txtNis.Text = s.NIS; txtNin.Text = s.NIN; txtArticle.Text = s.NumArticle;
        txtActivite.Text = s.Activite; txtDateDebut.Text = s.DateDebutActivite; txtAdrActivite.Text = s.AdresseActivite; txtAdrDomicile.Text = s.AdresseDomicile;
        // Every wilaya becomes an ItemGeo, so the combo can show Arabic while keeping the French
        // name for ValeurFr.
        cboWilaya.Items.AddRange(Geo.Wilayas.Select(wl => (object)new ItemGeo { Fr = wl, Aff = Aff(wl, null, true) }).ToArray());
        cboWilaya.Text = Aff(s.Wilaya, null, true); // sélection silencieuse (formulaire pas encore affiché)
        // The commune is set as French text while its list is still empty; MajCommunes(false) in
        // the Load handler reconverts it to its display label once the list exists.
        txtStructure.Text = s.Structure; txtRecette.Text = s.Recette; cboCommune.Text = s.Commune;
        txtBP.Text = s.BP; txtTel.Text = s.Telephone; txtCodeActivite.Text = s.CodeActivite;
        txtEmail.Text = s.Email; txtWhatsApp.Text = s.WhatsApp; txtVilleAr.Text = s.VilleAr; txtCommuneAr.Text = s.CommuneAr;
        chkSalaries.Checked = s.ASalaries; chkNouveau.Checked = s.NouveauContribuable; chkCloturee.Checked = s.Cloturee;
        // Régime : l'édition Basic n'autorise que l'IFU (forfaitaire) et l'auto-entrepreneur.
        foreach (var r in new[] { Regime.Reel, Regime.ReelSimplifie, Regime.Forfaitaire, Regime.AutoEntrepreneur }) cboRegime.Items.Add(r.Libelle());
        // Clamped so that a stored value outside the four items still selects one rather than
        // throwing.
        cboRegime.SelectedIndex = Math.Clamp((int)s.Regime, 0, 3);
        // Only a new société is moved to Forfaitaire; an existing one keeps its current régime,
        // even one the licence refuses.
        if (nouveau && !Licence.RegimeAutorise(s.Regime)) cboRegime.SelectedIndex = (int)Regime.Forfaitaire;
        // Recorded before the handler is attached, so setting the initial selection is not checked
        // by Regime_Change.
        regimePrec = cboRegime.SelectedIndex;
        cboRegime.SelectedIndexChanged += Regime_Change;
        cboExo.Items.AddRange(LibellesExo);
        // A null or unknown exoneration code selects item 0.
        int exoIdx = Array.IndexOf(CodesExo, s.Exoneration ?? "");
        cboExo.SelectedIndex = exoIdx < 0 ? 0 : exoIdx;
        cboRegime.SelectedIndexChanged += (_, _) => MajSalaries();
        // Applies the salaried-staff rule once to the initial régime; the handler above only runs
        // on later changes.
        MajSalaries();

        centre.Controls.Add(pile);
        defilement.Controls.Add(centre);

        // Wilaya → communes
        string wilayaListee = ValeurFr(cboWilaya);
        // Rebuilds the commune list for the current wilaya while keeping the commune already
        // chosen, read as French before the items are cleared. An unknown wilaya gives code 0 and
        // an empty list.
        void MajCommunes(bool changement)
        {
            string choix = ValeurFr(cboCommune);
            string wFr = wilayaListee = ValeurFr(cboWilaya);
            cboCommune.Items.Clear();
            int code = Geo.CodeWilaya(wFr);
            var liste = code > 0 ? Geo.Communes(code) : new List<string>();
            if (liste.Count > 0)
                cboCommune.Items.AddRange(liste.Select(cm => (object)new ItemGeo { Fr = cm, Aff = Aff(cm, wFr, false) }).ToArray());
            // When the wilaya really changed and the previous commune is not in the new list, the
            // field is emptied. At load (changement false) the stored commune is kept even if it
            // is not listed.
            cboCommune.Text = changement && !liste.Contains(choix) ? "" : Aff(choix, wFr, false);
        }
        cboWilaya.SelectedIndexChanged += (_, _) => MajCommunes(true);
        // Typing a wilaya without picking an item raises no SelectedIndexChanged, so the communes
        // are refreshed on leaving the field, when it holds another wilaya than the one listed.
        cboWilaya.Leave += (_, _) => { if (ValeurFr(cboWilaya) != wilayaListee) MajCommunes(true); }; // édition libre si aucune wilaya retenue
        // Waits for the Geo data, and for the Arabic data only when the interface is Arabic.
        // IsDisposed is checked after each await because the form may have closed in the meantime.
        Load += async (_, _) =>
        {
            bool ok = await Geo.AssurerAsync();
            if (IsDisposed) return;
            if (Loc.Ar)
            {
                await Geo.AssurerArAsync();
                if (IsDisposed) return;
            }
            MajCommunes(false);
            // ok reflects only the first load; a false result leaves the lists as they are and
            // shows the free-entry notice.
            lblGeo.Text = ok ? "" : "Liste des communes indisponible (connexion internet requise la première fois). Saisie libre possible.";
        };

        // Pied
        var pied = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(24, 12, 24, 12), BackColor = Color.White };
        pied.Paint += (_, e) => { using var p = new Pen(Theme.Border); e.Graphics.DrawLine(p, 0, 0, pied.Width, 0); };
        var ok = new BoutonRond("Enregistrer", true) { Width = 160, Dock = DockStyle.Right };
        var ko = new BoutonRond("Annuler") { Width = 110, Dock = DockStyle.Right };
        // Cancelling only notifies the caller; no field is copied to the Contribuable.
        ko.Click += (_, _) => { Termine?.Invoke(false); };
        ok.Click += (_, _) => Valider();
        // The 8-pixel panel is a gap between the two right-docked buttons.
        pied.Controls.Add(ko); pied.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 }); pied.Controls.Add(ok);
        // Deletion is offered only for an existing société and only when the caller allows it.
        if (supprimable && !nouveau)
        {
            var bSup = new BoutonRond("Supprimer la société") { Width = 190, Dock = DockStyle.Left, ForeColor = Theme.Red };
            bSup.Click += (_, _) =>
            {
                // Any answer other than Yes abandons the deletion without raising Termine.
                if (Loc.Box($"Supprimer « {_s.Nom} » et toutes ses déclarations ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                Supprimer = true; Termine?.Invoke(true);
            };
            pied.Controls.Add(bSup);
        }
        // Escape triggers the Annuler button and its Termine(false).
        CancelButton = ko;

        // Alignement avec l'en-tête
        void Centrer()
        {
            // Caps the content width at 1000 pixels, with half the excess as each side margin; a
            // client width of 1200 gives marge 100, and anything narrower than 1000 gives 0.
            int max = 1000, marge = Math.Max(0, (ClientSize.Width - max) / 2);
            centre.Padding = new Padding(marge, 18, marge, 18);
            pied.Padding = new Padding(marge + 24, 12, marge + 24, 12);
            entete.Padding = new Padding(marge, 0, 0, 0);
            // le titre de l'en-tête suit la marge
            foreach (Control c in entete.Controls) c.Left = marge + 28;
        }
        // The Fill panel is added first so that the bottom footer and top header, docked before
        // it, take their space and it gets the rest.
        Controls.Add(defilement); Controls.Add(pied); Controls.Add(entete);
        Resize += (_, _) => Centrer();
        // Also run on Load, so the first layout is centred before any resize.
        Load += (_, _) => Centrer();
    }

    /// <summary>Ajoute un champ libellé dans une grille de carte.</summary>
    internal static void AjouterChamp(TableLayoutPanel g, string label, Control c, int col, int row, int span = 1, Control? icone = null)
    {
        // Every field gets a small muted caption in the first row of its own one-column block.
        var lbl = new Label { Text = label, AutoSize = true, ForeColor = Theme.Muted, Font = Theme.F(9), Margin = new Padding(2, 8, 0, 4) };
        c.Font = Theme.F(10.5f);
        // Text boxes and combos are wrapped in a CadreChamp frame; any other control is placed as
        // it is.
        Control champ = c is TextBox || c is ComboBox ? new CadreChamp(c) : c;
        champ.Dock = DockStyle.Fill;
        var bloc = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1,
            Margin = new Padding(0, 0, col == 0 && span == 1 ? 16 : 0, 8), BackColor = Color.White };
        bloc.Controls.Add(lbl, 0, 0);
        Control contenu = champ;
        // With an icon, the field shares a row with it: a fixed 40-pixel column for the icon and
        // the remaining width for the field.
        if (icone != null)
        {
            var ligne = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, BackColor = Color.White, Margin = Padding.Empty };
            ligne.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            ligne.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            icone.Anchor = AnchorStyles.Left;
            icone.Margin = new Padding(0, 0, 8, 0);
            ligne.Controls.Add(icone, 0, 0);
            ligne.Controls.Add(champ, 1, 0);
            contenu = ligne;
        }
        bloc.Controls.Add(contenu, 0, 1);
        g.Controls.Add(bloc, col, row);
        if (span > 1) g.SetColumnSpan(bloc, span);
    }

    /// <summary>
    /// Index of the last accepted régime, restored when a refused choice is reverted.
    /// </summary>
    private int regimePrec;
    private void Regime_Change(object? sender, EventArgs e)
    {
        // Ignores the -1 index raised while the selection is cleared.
        if (cboRegime.SelectedIndex < 0) return;
        var r = (Regime)cboRegime.SelectedIndex;
        if (!Licence.RegimeAutorise(r))
        {
            // A refused régime is accepted only for an existing société reselecting the régime it
            // already had.
            if (_nouveau || r != _regimeInitial)
            {
                Loc.Box("L'édition Basic gère uniquement les régimes IFU (forfaitaire) et auto-entrepreneur. Choisissez l'un de ces régimes, ou passez à l'édition Pro.",
                    "Licence DigiFiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting the index raises this handler again; the nested call passes because
                // regimePrec is either allowed by the licence or the initial régime of an existing
                // société.
                cboRegime.SelectedIndex = regimePrec;
                return;
            }
        }
        regimePrec = cboRegime.SelectedIndex;
    }

    /// <summary>Le choix « emploie des salariés » n'est proposé qu'au régime IFU et à l'auto-entrepreneur.</summary>
    private void MajSalaries()
    {
        // Only Forfaitaire and AutoEntrepreneur enable the box. Disabling it leaves Checked as it
        // was, and Valider saves that value either way.
        bool applicable = cboRegime.SelectedIndex == (int)Regime.Forfaitaire || cboRegime.SelectedIndex == (int)Regime.AutoEntrepreneur;
        chkSalaries.Enabled = applicable;
    }

    /// <summary>
    /// Checks in turn a non-blank name, a valid e-mail and the licence rule; the first failure
    /// shows a message and returns before anything is written to _s.
    /// </summary>
    private void Valider()
    {
        if (string.IsNullOrWhiteSpace(txtNom.Text))
        {
            Loc.Box("Saisissez le nom de la société.", "Société", MessageBoxButtons.OK, MessageBoxIcon.None); return;
        }
        if (!Contact.EmailValide(txtEmail.Text))
        {
            Loc.Box("L'adresse e-mail n'est pas valide.", "Société", MessageBoxButtons.OK, MessageBoxIcon.None); return;
        }
        // Contrôle de licence sur le régime saisi.
        var regimeSaisi = cboRegime.SelectedIndex >= 0 ? (Regime)cboRegime.SelectedIndex : _s.Regime;
        // Same rule as Regime_Change, checked again here before anything is saved.
        if (!Licence.RegimeAutorise(regimeSaisi) && (_nouveau || regimeSaisi != _regimeInitial))
        {
            Loc.Box("L'édition Basic gère uniquement les régimes IFU (forfaitaire) et auto-entrepreneur. Choisissez l'un de ces régimes, ou passez à l'édition Pro.",
                "Licence DigiFiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _s.Nom = txtNom.Text.Trim(); _s.NIF = txtNif.Text.Trim(); _s.NIS = txtNis.Text.Trim(); _s.NIN = txtNin.Text.Trim(); _s.NumArticle = txtArticle.Text.Trim();
        _s.Activite = txtActivite.Text.Trim(); _s.DateDebutActivite = txtDateDebut.Text.Trim();
        _s.AdresseActivite = txtAdrActivite.Text.Trim(); _s.AdresseDomicile = txtAdrDomicile.Text.Trim();
        // Wilaya and commune are stored as French names through ValeurFr, whatever language they
        // were shown in; the other fields are trimmed.
        _s.Wilaya = ValeurFr(cboWilaya); _s.Structure = txtStructure.Text.Trim(); _s.Recette = txtRecette.Text.Trim(); _s.Commune = ValeurFr(cboCommune);
        _s.BP = txtBP.Text.Trim(); _s.Telephone = txtTel.Text.Trim(); _s.CodeActivite = txtCodeActivite.Text.Trim(); _s.ASalaries = chkSalaries.Checked;
        _s.Email = txtEmail.Text.Trim(); _s.WhatsApp = txtWhatsApp.Text.Trim(); _s.VilleAr = txtVilleAr.Text.Trim(); _s.CommuneAr = txtCommuneAr.Text.Trim();
        _s.NouveauContribuable = chkNouveau.Checked;
        // The closing date is set only when the société goes from open to closed; an already
        // closed société keeps its date, and unchecking the box clears it.
        if (chkCloturee.Checked && !_s.Cloturee) _s.DateCloture = DateTime.Today; // mémorise la date de clôture
        if (!chkCloturee.Checked) _s.DateCloture = null;
        _s.Cloturee = chkCloturee.Checked;
        // Maps the selected label back to its code through the parallel array.
        _s.Exoneration = cboExo.SelectedIndex >= 0 ? CodesExo[cboExo.SelectedIndex] : "";
        if (cboRegime.SelectedIndex >= 0) _s.Regime = (Regime)cboRegime.SelectedIndex;
        Termine?.Invoke(true);
    }
}
