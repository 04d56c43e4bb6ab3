/*
 * Lets the user adjust, for each form and page, the X and Y offsets in points that are added to
 * each value written over the PDF forms. Charger builds sample values for the chosen form, lists
 * them in the grid and places them on the preview. The grid and the preview share the _dec
 * dictionary, and the _sync flag keeps their selections mirrored without echoing back. Memoriser
 * folds _dec into the working copy _decalages under a "code|" prefix before every form switch and
 * before saving. Only "Enregistrer" writes that copy and the alignment choice back to the
 * parameters and saves them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DeclarationDGI;

/// <summary>
/// Positionnement fin du texte écrit par-dessus les PDF : pour chaque formulaire, page 1 et page 2, chaque valeur reçoit un décalage X et Y (points) en plus de sa position d'origine. Réglage interactif sur un fond JPEG avec les champs écrits en clair : sélection à la souris ou par les lignes de la grille, déplacement au pas, valeurs X / Y affichées et saisissables, remise à zéro. Les décalages sont enregistrés par formulaire.
/// </summary>
public class PositionnementForm : FormBase
{
    /// <summary>
    /// Owner window, used for the parameters, the save call and the fallback template path.
    /// </summary>
    private readonly MainForm _app;
    /// <summary>
    /// Preview control. It reads Dec, Champs, Page and Selection, and it raises Modifie and
    /// SelectionChangee, which this form relays to the grid.
    /// </summary>
    private readonly ApercuPage apercu = new();
    private readonly ComboBox cboForme = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Font = Theme.F(10) };
    private readonly ComboBox cboZoom = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Font = Theme.F(10) };
    private readonly RadioButton rbP1 = new() { Text = "Page 1", AutoSize = true, Checked = true, Appearance = Appearance.Button, Padding = new Padding(8, 3, 8, 3) };
    private readonly RadioButton rbP2 = new() { Text = "Page 2", AutoSize = true, Appearance = Appearance.Button, Padding = new Padding(8, 3, 8, 3) };
    private readonly CheckBox chkGauche = new() { Text = "Montants alignés à gauche", AutoSize = true, Margin = new Padding(18, 6, 0, 0) };
    /// <summary>
    /// Step in points for the arrow buttons, from 0.1 to 10. Its value is read at each click and is
    /// pushed to apercu.Pas only when it changes.
    /// </summary>
    private readonly NumericUpDown numPas = new() { DecimalPlaces = 1, Minimum = 0.1M, Maximum = 10, Increment = 0.1M, Value = 0.5M, Width = 64, Font = Theme.F(10) };
    private readonly DataGridView grille = new();
    private readonly Panel defilement = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(226, 232, 240) };
    /// <summary>
    /// Background images keyed by full file path. A null entry records a missing or unreadable
    /// file, so the disk is not checked again. Every entry is disposed on FormClosed.
    /// </summary>
    private readonly Dictionary<string, Image> _fonds = new();
    /// <summary>cle (sans préfixe formulaire) → index de ligne de la grille.</summary>
    private readonly Dictionary<string, int> _ligneDe = new();
    /// <summary>
    /// Offsets of the current form keyed without the form prefix, each array being [X, Y]. The same
    /// instance is handed to apercu.Dec, so edits from the grid and from the preview land in one
    /// place.
    /// </summary>
    private Dictionary<string, double[]> _dec = new();
    /// <summary>Copie de travail des décalages de tous les formulaires, remise aux paramètres par « Enregistrer ».</summary>
    private readonly Dictionary<string, double[]> _decalages;
    /// <summary>
    /// Code of the current form. It stays null until the first Charger, and Memoriser and
    /// ChangerPage do nothing while it is null.
    /// </summary>
    private string? _code;
    /// <summary>
    /// Raised while the constructor sets the first combo item, so the SelectedIndexChanged handler
    /// does not load the form a second time.
    /// </summary>
    private bool _chargement;
    /// <summary>
    /// Set while code changes grid selection or values, so the selection handlers on both sides
    /// ignore the echoes this causes.
    /// </summary>
    private bool _sync;
    private static readonly string[] Formes = { "G12", "G12 bis" };

    public PositionnementForm(MainForm app)
    {
        _app = app;
        Text = "Positionnement du texte des PDF";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1340, 880);
        MinimumSize = new Size(900, 600);
        Font = Theme.F(9.5f);
        BackColor = Color.White;

        // En-tête : formulaire, page, zoom, pas
        var haut = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 8, 12, 0), WrapContents = false };
        haut.Controls.Add(new Label { Text = "Formulaire :", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
        cboForme.Items.AddRange(Formes);
        haut.Controls.Add(cboForme);
        rbP1.Margin = new Padding(16, 3, 0, 0); rbP2.Margin = new Padding(3, 3, 0, 0);
        haut.Controls.Add(rbP1); haut.Controls.Add(rbP2);
        haut.Controls.Add(new Label { Text = "Zoom :", AutoSize = true, Margin = new Padding(16, 8, 6, 0) });
        cboZoom.Items.AddRange(new object[] { "60 %", "75 %", "100 %", "125 %", "150 %", "200 %" }); cboZoom.SelectedIndex = 2;
        haut.Controls.Add(cboZoom);
        haut.Controls.Add(new Label { Text = "Pas (pt) :", AutoSize = true, Margin = new Padding(16, 8, 6, 0) });
        haut.Controls.Add(numPas);

        // Direction des montants, mise à jour en direct
        chkGauche.Checked = _app.Data.Parametres.MontantsAGauche;
        // The preview starts with the saved alignment. Toggling the box only redraws it, and the
        // parameter is written only on "Enregistrer".
        apercu.MontantsAGauche = chkGauche.Checked;
        chkGauche.CheckedChanged += (s, e) => { apercu.MontantsAGauche = chkGauche.Checked; apercu.Invalidate(); };

        // Flèches : déplacement du ou des champs sélectionnés
        Button Fleche(string txt, double sx, double sy, string info)
        {
            // The left arrow gets a wider left margin, which separates the arrow group from the
            // checkbox.
            var b = new Button { Text = txt, Width = 36, Height = 28, Margin = new Padding(sx == -1 ? 16 : 3, 1, 0, 0), Font = Theme.F(10), FlatStyle = FlatStyle.System };
            new ToolTip().SetToolTip(b, Loc.T(info));
            // The offset is the direction times the step. For example, with a step of 0.5, "▲"
            // calls Deplacer(0, -0.5).
            b.Click += (s, e) => Deplacer(sx * (double)numPas.Value, sy * (double)numPas.Value);
            return b;
        }
        haut.Controls.Add(chkGauche);
        haut.Controls.Add(Fleche("◀", -1, 0, "Déplacer vers la gauche"));
        haut.Controls.Add(Fleche("▶", 1, 0, "Déplacer vers la droite"));
        haut.Controls.Add(Fleche("▲", 0, -1, "Déplacer vers le haut"));
        haut.Controls.Add(Fleche("▼", 0, 1, "Déplacer vers le bas"));

        // Gauche : l'aperçu de la page ; droite : le tableau des décalages
        apercu.Location = new Point(10, 10);
        defilement.Controls.Add(apercu);
        // Offsets changed on the preview are copied back into the X / Y cells.
        apercu.Modifie += () => RafraichirGrille();
        apercu.SelectionChangee += SelectionVersGrille;

        var panneauDroit = new Panel { Dock = DockStyle.Right, Width = 380, Padding = new Padding(8, 0, 8, 0) };
        var aide = new Label { Dock = DockStyle.Top, Height = 92, ForeColor = Color.FromArgb(71, 85, 105), Text = "Glissez un champ sur la page avec la souris (Ctrl+clic pour en sélectionner plusieurs). Flèches du clavier : déplacement fin (Maj : x 4, Ctrl : 0,1 pt, Suppr : remise à zéro). Vous pouvez aussi saisir X / Y en points (1 pt ≈ 0,35 mm). « Toute la page » décale tous les champs de la page." };
        Theme.StyleGrille(grille);
        grille.Dock = DockStyle.Fill;
        grille.ReadOnly = false;
        grille.AllowUserToAddRows = false;
        grille.RowHeadersVisible = false;
        grille.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grille.MultiSelect = true;
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "champ", HeaderText = "Champ", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "x", HeaderText = "X (pt)", Width = 62, SortMode = DataGridViewColumnSortMode.NotSortable });
        grille.Columns.Add(new DataGridViewTextBoxColumn { Name = "y", HeaderText = "Y (pt)", Width = 62, SortMode = DataGridViewColumnSortMode.NotSortable });
        grille.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grille.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Typed X / Y values are parsed, clamped and stored once the cell edit ends.
        grille.CellEndEdit += (s, e) => ValiderCellule(e.RowIndex, e.ColumnIndex);
        grille.SelectionChanged += (s, e) => GrilleVersSelection();
        panneauDroit.Controls.Add(grille);          // Fill d'abord, puis l'aide en Top : l'ordre d'empilement est l'inverse
        panneauDroit.Controls.Add(aide);

        // Pied de page
        var pied = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(12, 10, 12, 0), FlowDirection = FlowDirection.RightToLeft };
        var btnOk = new BoutonRond("Enregistrer", true) { Width = 150 };
        // Memoriser runs first, so the current form's edits reach _decalages before that
        // dictionary becomes the saved parameter.
        btnOk.Click += (s, e) => { Memoriser(); _app.Data.Parametres.DecalagesPdf = _decalages; _app.Data.Parametres.MontantsAGauche = chkGauche.Checked; _app.Enregistrer(); DialogResult = DialogResult.OK; };
        var btnAnnuler = new BoutonRond("Annuler") { Width = 120 };
        // Closing with Cancel leaves Parametres.DecalagesPdf untouched, so every edit made in this
        // dialog is dropped.
        btnAnnuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
        var btnApercu = new BoutonRond("Aperçu PDF") { Width = 150 };
        btnApercu.Click += (s, e) => ApercuPdf();
        var btnZero = new BoutonRond("Ligne à zéro") { Width = 150 };
        btnZero.Click += (s, e) => RemettreAZero(false);
        var btnToutZero = new BoutonRond("Tout à zéro") { Width = 140 };
        btnToutZero.Click += (s, e) => { if (Loc.Box("Remettre à zéro tous les décalages de ce formulaire ?", "Positionnement", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) RemettreAZero(true); };
        pied.Controls.AddRange(new Control[] { btnOk, btnAnnuler, btnApercu, btnToutZero, btnZero });
        CancelButton = btnAnnuler;

        // WinForms docks the last-added controls first: the footer, the header and the right panel
        // take their edges, and the scroll panel fills what is left.
        Controls.Add(defilement);
        Controls.Add(panneauDroit);
        Controls.Add(haut);
        Controls.Add(pied);

        cboForme.SelectedIndexChanged += (s, e) => { if (!_chargement) Charger(cboForme.SelectedItem?.ToString()); };
        cboZoom.SelectedIndexChanged += (s, e) => ChangerZoom();
        numPas.ValueChanged += (s, e) => apercu.Pas = (double)numPas.Value;
        rbP1.CheckedChanged += (s, e) => { if (rbP1.Checked) ChangerPage(0); };
        rbP2.CheckedChanged += (s, e) => { if (rbP2.Checked) ChangerPage(1); };
        // The cached backgrounds, including their null entries, are disposed and cleared when the
        // dialog closes.
        FormClosed += (s, e) =>
        {
            foreach (var img in _fonds.Values) img?.Dispose();
            _fonds.Clear();
        };

        // This is a new dictionary over the saved entries. Memoriser stores fresh arrays, and
        // Charger copies values into _dec, so the saved arrays are never modified in place.
        _decalages = new Dictionary<string, double[]>(_app.Data.Parametres.DecalagesPdf ?? new Dictionary<string, double[]>());
        _chargement = true;
        cboForme.SelectedIndex = 0;
        _chargement = false;
        // Loads explicitly, because the selection change above was suppressed by _chargement.
        Charger(Formes[0]);
    }

    // ---------------- Données ----------------

    private static string Prefixe(string code) => code + "|";

    /// <summary>Enregistre les décalages du formulaire courant (entrées à zéro exclues, anciennes du même formulaire remplacées).</summary>
    private void Memoriser()
    {
        // Before the first load there is nothing to store.
        if (_code == null) return;
        var d = _decalages;
        string pref = Prefixe(_code);
        // Every key of this form is removed first, so offsets reset to zero do not survive. ToList
        // avoids changing the dictionary while enumerating it.
        foreach (string k in d.Keys.Where(k => k.StartsWith(pref, StringComparison.Ordinal)).ToList()) d.Remove(k);
        foreach (var kv in _dec)
            if (kv.Value != null && kv.Value.Length >= 2 && (Math.Abs(kv.Value[0]) > 0.001 || Math.Abs(kv.Value[1]) > 0.001))
                d[pref + kv.Key] = new[] { Math.Round(kv.Value[0], 2), Math.Round(kv.Value[1], 2) };
    }

    private void Charger(string? code)
    {
        if (string.IsNullOrEmpty(code)) return;
        // The current form's shifts are written to the working copy before _code and _dec are
        // replaced. Otherwise switching forms would lose them.
        Memoriser();
        _code = code;
        // A new dictionary is made for the new form rather than cleared, because the old contents
        // have just been stored by Memoriser.
        _dec = new Dictionary<string, double[]>();
        string pref = Prefixe(code);
        foreach (var kv in _decalages.Where(k => k.Key.StartsWith(pref, StringComparison.Ordinal)))
            _dec[kv.Key[pref.Length..]] = new[] { kv.Value[0], kv.Value[1] };
        apercu.Dec = _dec;
        apercu.Selection.Clear();

        // The field list and the grid are rebuilt from scratch, which keeps the row indices in
        // _ligneDe valid.
        apercu.Champs = new List<ChampApercu>();
        grille.Rows.Clear(); _ligneDe.Clear();
        // These two rows stand for whole pages, and their keys start with "*".
        AjouterLigne("*P1", "▸ Toute la page 1");
        AjouterLigne("*P2", "▸ Toute la page 2");
        try
        {
            var valeurs = Echantillon(code);
            double taille = (double)_app.Data.Parametres.TaillePolicePdf;
            // Fields are ordered by page, then by descending "haut", so each page's rows follow
            // that order in the grid.
            foreach (var (cle, ecriture, pos) in valeurs.Select(kv => (kv.Key, kv.Value, pos: PdfRemplisseur.Emplacement(kv.Key))).OrderBy(x => x.pos.page).ThenByDescending(x => x.pos.haut).ToList())
            {
                AjouterLigne(cle, Libelle(cle, pos.page));
                if (PdfRemplisseur.Geometrie(cle, out double l, out double t, out double w, out double h, out bool gauche))
                {
                    // For left-aligned fields the width is estimated from the text. For example,
                    // 10 characters at size 9 give 10 × 9 × 0.52 + 4 = 50.8, with a floor of 20.
                    if (gauche) w = Math.Max(20, ecriture.Valeur.Length * taille * 0.52 + 4);
                    // A field is drawn only when PdfRemplisseur.Geometrie gives it a rectangle,
                    // but it gets a grid row either way.
                    apercu.Champs.Add(new ChampApercu { Cle = cle, Page = pos.page, Texte = ecriture.Valeur, Align = gauche ? Alignement.Gauche : ecriture.Align, Taille = taille, Base = new RectangleF((float)l, (float)t, (float)w, (float)h) });
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the two page rows stay usable and the preview shows no fields.
            Loc.Box("Liste des champs indisponible : " + ex.Message, "Positionnement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The page that was already selected is kept across a form switch.
        ChangerPage(rbP2.Checked ? 1 : 0);
    }

    private static string Libelle(string cle, int page)
    {
        string nom = cle.TrimStart('@').Replace('_', ' ');
        return $"{nom}   (p. {page + 1})";
    }

    private void AjouterLigne(string cle, string libelle)
    {
        // A key with no stored offset shows 0,0 in both cells.
        _dec.TryGetValue(cle, out var d);
        int i = grille.Rows.Add(libelle, Fmt(d?[0] ?? 0), Fmt(d?[1] ?? 0));
        grille.Rows[i].Tag = cle;
        // Row indices are stored as rows are added. Rows are only ever cleared all at once in
        // Charger, and the columns are not sortable, so the indices hold.
        _ligneDe[cle] = i;
        // The page-wide rows are shown in bold.
        if (cle.StartsWith("*")) grille.Rows[i].DefaultCellStyle.Font = Theme.F(9.5f, FontStyle.Bold);
    }

    /// <summary>
    /// Numbers are shown with one decimal and a French comma. For example, 2 gives "2,0" and -0.5
    /// gives "-0,5".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.0", CultureInfo.GetCultureInfo("fr-FR"));

    // ---------------- Aperçu ----------------

    /// <summary>Fond du formulaire pour la page demandée, mis en cache (pages absentes comprises).</summary>
    private Image? Fond(string code, int page)
    {
        // For example, "G12 bis" page 1 maps to Formulaires/Apercu/G12_bis_p2.jpg beside the
        // executable.
        string fich = Path.Combine(AppContext.BaseDirectory, "Formulaires", "Apercu", $"{code.Replace(' ', '_')}_p{page + 1}.jpg");
        if (_fonds.TryGetValue(fich, out var f)) return f;
        try { f = File.Exists(fich) ? Image.FromFile(fich) : null; } catch { f = null; }
        // Mono leaves this double-buffered control blank with a 24-bit picture: a 32-bit copy is drawn.
        if (f != null) using (var brut = f) f = new Bitmap(brut);
        // Null is cached as well, so a missing page is not looked up again.
        _fonds[fich] = f!;
        return f;
    }

    private void ChangerPage(int page)
    {
        if (_code == null) return;
        apercu.Page = page;
        apercu.Fond = Fond(_code, page);
        // The selection is cleared on both sides, because the selected keys may belong to the
        // other page.
        apercu.Selection.Clear();
        apercu.Reajuster();
        GrilleSelectionnerRien();
    }

    private void ChangerZoom()
    {
        // The percent label is parsed, so "125 %" gives a zoom of 1.25. If parsing fails the zoom
        // is kept, but the preview is still reajusted.
        if (double.TryParse(cboZoom.SelectedItem?.ToString()?.Replace(" %", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double pct)) apercu.Zoom = pct / 100;
        apercu.Reajuster();
    }

    // ---------------- Synchronisation aperçu ↔ grille ----------------

    private void GrilleSelectionnerRien() { _sync = true; grille.ClearSelection(); _sync = false; }

    private void SelectionVersGrille()
    {
        // This ignores the echo caused when GrilleVersSelection or GrilleSelectionnerRien changes
        // the selection.
        if (_sync) return;
        _sync = true;
        grille.ClearSelection();
        DataGridViewRow? premier = null;
        foreach (string cle in apercu.Selection)
            if (_ligneDe.TryGetValue(cle, out int i))
            {
                grille.Rows[i].Selected = true;
                // The first selected key found decides which row is scrolled into view.
                premier ??= grille.Rows[i];
            }
        if (premier != null)
            try { grille.FirstDisplayedScrollingRowIndex = Math.Max(0, premier.Index - 2); } catch { }
        _sync = false;
    }

    private void GrilleVersSelection()
    {
        if (_sync) return;
        // The preview selection is replaced by the keys stored in the selected rows' Tag,
        // including "*P1" and "*P2".
        apercu.Selection = grille.SelectedRows.Cast<DataGridViewRow>().Select(r => (string)r.Tag!).ToHashSet();
        apercu.Invalidate();
    }

    /// <summary>Reporte les décalages de l'aperçu dans la grille sans déclencher d'événement.</summary>
    private void RafraichirGrille()
    {
        _sync = true;
        foreach (var kv in _ligneDe)
        {
            _dec.TryGetValue(kv.Key, out var d);
            var row = grille.Rows[kv.Value];
            string x = Fmt(d?[0] ?? 0), y = Fmt(d?[1] ?? 0);
            // Only changed cells are written, and each value is compared as its formatted text.
            if (!Equals(row.Cells[1].Value, x)) row.Cells[1].Value = x;
            if (!Equals(row.Cells[2].Value, y)) row.Cells[2].Value = y;
        }
        _sync = false;
    }

    private void ValiderCellule(int ligne, int colonne)
    {
        // The header row (-1) and the read-only name column (0) are ignored.
        if (ligne < 0 || colonne < 1) return;
        var row = grille.Rows[ligne];
        string cle = (string)row.Tag!;
        // A decimal comma or point is accepted. For example, " 1,5 " gives 1.5, text that does not
        // parse gives 0, and 250 is clamped to 200.
        string txt = Convert.ToString(row.Cells[colonne].Value)?.Trim().Replace(',', '.') ?? "";
        if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) v = 0;
        v = Math.Max(-200, Math.Min(200, v));
        // A missing entry is created as [0, 0] before one component is set.
        if (!_dec.TryGetValue(cle, out var d)) _dec[cle] = d = new double[2];
        d[colonne - 1] = v;
        // The cell is rewritten in the display format, so "1.5" shows as "1,5".
        row.Cells[colonne].Value = Fmt(v);
        apercu.Invalidate();
    }

    /// <summary>Déplace les champs sélectionnés, ou la ligne courante à défaut de sélection.</summary>
    private void Deplacer(double dx, double dy)
    {
        // A cell still being edited is committed through CellEndEdit before the selection is read.
        grille.EndEdit();
        var cles = grille.SelectedRows.Cast<DataGridViewRow>().Select(r => (string)r.Tag!).ToList();
        // With no selected row, the current row is moved.
        if (cles.Count == 0 && grille.CurrentRow != null) cles.Add((string)grille.CurrentRow.Tag!);
        // The grid's choice becomes the preview selection, because apercu.Deplacer acts on that
        // selection.
        apercu.Selection = cles.ToHashSet();
        apercu.Deplacer(dx, dy);
    }

    private void RemettreAZero(bool tout)
    {
        grille.EndEdit();
        // "Tout" covers every row of the current form, page rows included. Otherwise only the
        // selected rows are cleared.
        var cibles = tout ? _ligneDe.Keys.ToList() : grille.SelectedRows.Cast<DataGridViewRow>().Select(r => (string)r.Tag!).ToList();
        // Removing a key is enough, because a missing entry reads as zero everywhere.
        foreach (string cle in cibles) _dec.Remove(cle);
        RafraichirGrille();
        apercu.Invalidate();
    }

    // ---------------- Aperçu PDF ----------------

    /// <summary>Valeurs de démonstration pour remplir le formulaire.</summary>
    private Dictionary<string, Ecriture> Echantillon(string code)
    {
        var p = _app.Data.Parametres;
        // These are fixed sample taxpayer details, used only to fill the preview and the test PDF.
        var c = new Contribuable { Nom = "SARL EXEMPLE DISTRIBUTION", NIF = "099916010123456", NIN = "123456789012345678", NumArticle = "22010123456", Activite = "Commerce de gros", DateDebutActivite = "01/03/2019", AdresseActivite = "12 rue des Martyrs, Sidi Bel Abbès", AdresseDomicile = "Cité 500 logements, Sidi Bel Abbès", Wilaya = "Sidi Bel Abbès", Structure = "DIW", Recette = "Sidi Bel Abbès", Commune = "Sidi Bel Abbès", BP = "BP-0001", Email = "contact@exemple.dz", WhatsApp = "0555 12 34 56", VilleAr = "سيدي بلعباس", CommuneAr = "سيدي بلعباس", Exoneration = "ANADE", Telephone = "0555 12 34 56", CodeActivite = "123456789", ASalaries = true, Regime = Regime.Forfaitaire };
        var d = new Declaration { Code = code, Regime = Regime.Forfaitaire, Periode = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture), Fractionne = true };
        // The lines come from the form's initial model, using the flat-rate regime.
        d.Lignes = Modeles.LignesInitiales(code, p, Regime.Forfaitaire);
        foreach (var l in d.Lignes)
        {
            // Every line gets the same fixed amounts, with up to eleven digits for Base and Prevu,
            // so amount fields carry long values.
            l.Base = 98765432101; l.Prevu = 12345678901; l.Exonere = 1_000_000; l.PrevuExo = 500_000; l.Montant = 75_000;
        }
        d.Total = 75_000;
        // A null result means PdfRemplisseur has no filling for this code, and it becomes an
        // exception that Charger and ApercuPdf report.
        return PdfRemplisseur.Valeurs(code, c, d, new[] { d })
            ?? throw new InvalidOperationException("Pas de remplissage PDF pour " + code + ".");
    }

    /// <summary>Remplit le vrai PDF avec ces décalages et l'ouvre pour vérification.</summary>
    private void ApercuPdf()
    {
        // A pending cell edit is committed so that the PDF uses the value just typed.
        grille.EndEdit();
        try
        {
            var f = Catalogue.Liste.FirstOrDefault(x => x.Code == _code) ?? throw new InvalidOperationException("Formulaire inconnu.");
            string pdf = Path.Combine(AppContext.BaseDirectory, "Formulaires", f.NomFichier);
            // If no template sits beside the executable, the path returned by MainForm.CheminLocal
            // is tried.
            if (!File.Exists(pdf)) pdf = _app.CheminLocal(f);
            if (!File.Exists(pdf)) throw new FileNotFoundException("Modèle PDF introuvable : " + f.NomFichier);
            // For example, "G12 bis" writes positionnement_G12_bis.pdf in the temp folder,
            // replacing any earlier preview for that form.
            string sortie = Path.Combine(Path.GetTempPath(), "positionnement_" + _code!.Replace(' ', '_') + ".pdf");
            // The current unsaved _dec and the checkbox state are used, not the saved parameters.
            var manquants = PdfRemplisseur.Remplir(pdf, sortie, Echantillon(_code), _app.Data.Parametres.TaillePolicePdf, _dec, chkGauche.Checked);
            // The fields returned as not found are only reported, and the PDF is still opened.
            if (manquants.Count > 0) Loc.Box("Champs introuvables : " + string.Join(", ", manquants), "Aperçu", MessageBoxButtons.OK, MessageBoxIcon.None);
            MainForm.Ouvrir(sortie);
        }
        catch (Exception ex) { Loc.Box(ex.Message, "Aperçu impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
