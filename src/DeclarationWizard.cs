/*
 * Guides the user through creating or editing a declaration in four steps, and Afficher rebuilds
 * each step into _corps whenever it is shown. Step 1 picks the company, form, year and period, and
 * Creer turns these choices into a draft added to the shared data. From then on, every change of
 * step recalculates the totals through Recalculer and saves through MainForm. Step 2 ties one grid
 * row to each line by index, writing edits back and redrawing through MajGrille. Step 3 summarises
 * the declaration and warns; step 4 sets the status, payment options and PDF actions.
 */
namespace DeclarationDGI;

/// <summary>Assistant de déclaration en quatre étapes : période, saisie, vérification, PDF.</summary>
public class DeclarationWizard : FormBase
{
    /// <summary>
    /// These arrays are indexed by _etape (0 to 3). Suivants gives the caption of the next button
    /// for each step, and Statuts holds the values compared with and written to Declaration.Statut.
    /// </summary>
    private static readonly string[] Etapes = { "1. Période", "2. Saisie", "3. Vérification", "4. PDF" };
    private static readonly string[] Suivants = { "Saisir les montants →", "Vérifier la déclaration →", "Continuer vers le PDF →", "Terminer ✓" };
    private static readonly string[] Trimestres = { "T1 (janvier – mars)", "T2 (avril – juin)", "T3 (juillet – septembre)", "T4 (octobre – décembre)" };
    private static readonly string[] Statuts = { "Brouillon", "Déposée", "Payée" };
    private static readonly Color Grise = Color.FromArgb(241, 245, 249);

    private readonly MainForm _app;
    private readonly Echeance? _prefill;
    /// <summary>
    /// Stays null until Creer succeeds for a new declaration; every step after the first relies on
    /// it being set.
    /// </summary>
    private Declaration? _d;
    private int _etape;
    private string _info = "", _noteCa = "", _noteIrg = "";
    /// <summary>
    /// Set while MajGrille writes cells, so the grid's CellValueChanged handler does not treat
    /// those writes as user edits.
    /// </summary>
    private bool _maj;

    private readonly Label _titre = new() { AutoSize = true, Font = Theme.F(14, FontStyle.Bold), ForeColor = Theme.Navy, Location = new Point(24, 12) };
    private readonly FlowLayoutPanel _puces = new() { Location = new Point(24, 50), AutoSize = true, WrapContents = false };
    private readonly Panel _corps = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 14, 24, 8) };
    private readonly BoutonRond _precedent = new("← Précédent") { Width = 150, Dock = DockStyle.Left };
    private readonly BoutonRond _suivant = new("", true) { Width = 250, Dock = DockStyle.Right };
    private readonly Label _sauve = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Green, Padding = new Padding(14, 0, 0, 0) };

    // Étape 1 (reconstruite à chaque affichage).
    private ComboBox _societe = null!, _type = null!, _annee = null!, _periode = null!;
    private Label _lblPeriode = null!;
    private List<Contribuable> _societes = new();
    private List<Formulaire> _formulaires = new();
    // Étape 2.
    private DataGridView _grille = null!;
    private Label _lblTotal = null!, _lblInfo = null!, _lblNotes = null!;

    public DeclarationWizard(MainForm app, Declaration? existante, Echeance? prefill)
    {
        _app = app;
        _d = existante;
        _prefill = prefill;
        if (_d != null)
        {
            // Applied to an existing declaration before the first Afficher, which recalculates and
            // saves it straight away.
            Modeles.AssurerLigneMinimum(_d);
            Modeles.AssurerLignesG50Ter(_d);
        }
        Text = existante == null ? "Nouvelle déclaration" : "Modifier la déclaration";
        ClientSize = new Size(900, 640);
        MinimumSize = new Size(860, 600);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Font = Theme.F(9.5f);
        BackColor = Theme.Bg;

        var haut = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.White, Controls = { _titre, _puces } };
        var bas = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White, Padding = new Padding(24, 11, 24, 11) };
        bas.Controls.AddRange(new Control[] { _sauve, _precedent, _suivant });
        _precedent.Click += (_, _) => Afficher(_etape - 1);
        _suivant.Click += (_, _) => Suivant();
        // Controls are added fill first and header last. The last control added is docked first,
        // so the header takes the top, the footer takes the bottom and _corps fills the rest.
        Controls.Add(_corps);
        Controls.Add(bas);
        Controls.Add(haut);
        Afficher(0);
    }

    /// <summary>
    /// Falls back to an empty Contribuable when the company id is no longer found, so the steps can
    /// still read its fields.
    /// </summary>
    private Contribuable Societe => _app.Societe(_d!.SocieteId) ?? new Contribuable();
    private Parametres Regles => _app.Data.ReglesDe(_d!);

    private void Suivant()
    {
        // On step 1, the wizard moves on only once Creer accepts the choices. On the last step,
        // the button saves and closes the dialog with OK instead of advancing.
        if (_etape == 0 && !Creer()) return;
        if (_etape < 3) { Afficher(_etape + 1); return; }
        Sauver();
        DialogResult = DialogResult.OK;
    }

    /// <summary>Montre l'étape <paramref name="n"/> ; le brouillon est enregistré à chaque étape.</summary>
    private void Afficher(int n)
    {
        _etape = n;
        if (_d != null)
        {
            // The declaration is recalculated before the step is built, so the total and the
            // Calcul message shown are current, and then it is saved. Each move between steps
            // therefore persists the draft, including the first display of an existing
            // declaration.
            _info = Recalculer();
            Sauver();
        }
        _titre.Text = _d == null ? "Nouvelle déclaration" : $"Déclaration {_d.Code}";
        _puces.Controls.Clear();
        for (int i = 0; i < Etapes.Length; i++)
            _puces.Controls.Add(new Badge(Etapes[i], i == n ? Color.FromArgb(219, 234, 254) : i < n ? Color.FromArgb(220, 252, 231) : Grise,
                i == n ? Theme.Blue : i < n ? Theme.Green : Theme.Muted) { Font = Theme.F(9, FontStyle.Bold), Margin = new Padding(0, 0, 10, 0) });
        _precedent.Visible = n > 0;
        _suivant.Text = Suivants[n];
        var anciens = _corps.Controls.Cast<Control>().ToList();
        _corps.Controls.Clear();
        // The old step's controls are disposed after removal. Fields such as _grille keep pointing
        // at disposed controls until a later step rebuilds them.
        anciens.ForEach(c => c.Dispose());
        var controles = n switch { 0 => Etape1(), 1 => Etape2(), 2 => Etape3(), _ => Etape4() };
        // Docking runs from the last control added, so the first listed ends up on top and the Fill one is docked last.
        foreach (var c in controles.Reverse()) _corps.Controls.Add(c);
        controles.FirstOrDefault(c => c.Dock == DockStyle.Fill)?.BringToFront();
    }

    private void Sauver()
    {
        _app.Enregistrer();
        _sauve.Text = "✓ Sauvegardé";
    }

    // ===== Étape 1 : période =====

    private Control[] Etape1()
    {
        bool fixe = _d != null;
        // When editing, the company is locked to the declaration's company. A new declaration may
        // start from the company, code and period of the prefilled deadline.
        Contribuable? soc = fixe ? _app.Societe(_d!.SocieteId) : _prefill?.Societe;
        string code = _d?.Code ?? _prefill?.Code ?? "", periode = _d?.Periode ?? _prefill?.Periode ?? "";
        // The selected company stays in the list even if it is closed or not licensed; other
        // companies appear only when open and allowed by Licence.
        _societes = _app.Data.Societes.Where(x => x == soc || (!x.Cloturee && Licence.SocieteAutorisee(_app.Data, x))).ToList();
        _societe = Liste(20, 38, 420, fixe);
        _type = Liste(20, 106, 600, fixe);
        _annee = Liste(20, 174, 120, fixe);
        _periode = Liste(170, 174, 250, fixe);
        _lblPeriode = UiAide.Etiq("", 170, 154);
        _societe.Items.AddRange(_societes.Select(x => (object)x.Nom).ToArray());
        _societe.SelectedIndexChanged += (_, _) => RemplirTypes();
        _type.SelectedIndexChanged += (_, _) => MajPeriode();

        // Uses the year of the period when it is positive, otherwise the current year. The list
        // runs from the later of that year and next year down to the earlier of that year and five
        // years back; with current year Y and no period, that is Y+1 down to Y-5.
        int an = Echeances.AnneeFiscale(periode) is > 0 and var a ? a : DateTime.Today.Year;
        for (int i = Math.Max(an, DateTime.Today.Year + 1); i >= Math.Min(an, DateTime.Today.Year - 5); i--) _annee.Items.Add(i);
        _annee.SelectedItem = an;
        // A single company is chosen at once.
        _societe.SelectedIndex = soc != null ? _societes.IndexOf(soc) : _societes.Count == 1 ? 0 : -1;
        // Called explicitly because setting SelectedIndex fires SelectedIndexChanged only when the
        // index changes, which does not happen when it stays at -1. The call also fills _periode,
        // which must hold its items before the period is selected below.
        RemplirTypes();
        _type.SelectedIndex = _formulaires.FindIndex(f => f.Code == code);
        // Derives the period index from the stored text. A quarter such as T2/… gives 2; otherwise
        // the two leading digits of a month such as 03/… give 3. A year-only period has no slash
        // and gives 0, leaving nothing selected. The bound check skips an index the current list
        // cannot hold.
        int p = periode.Contains('/') ? (Modeles.Trimestre(periode) is > 0 and var t ? t : int.Parse(periode.Substring(0, 2))) : 0;
        if (p > 0 && p <= _periode.Items.Count) _periode.SelectedIndex = p - 1;

        var carte = new CardPanel { Size = new Size(840, 230) };
        carte.Controls.AddRange(new Control[]
        {
            UiAide.Etiq("Société", 20, 18), _societe, UiAide.Etiq("Type de déclaration", 20, 86), _type,
            UiAide.Etiq("Année", 20, 154), _annee, _lblPeriode, _periode
        });
        return new Control[] { Pile(Titre("Informations de déclaration"), carte) };
    }

    /// <summary>
    /// The lists are read-only drop-downs. They are disabled when editing, so the company, form and
    /// period of an existing declaration cannot change.
    /// </summary>
    private static ComboBox Liste(int x, int y, int largeur, bool fixe) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Width = largeur, Font = Theme.F(10.5f), Enabled = !fixe
    };

    private Contribuable? SocieteChoisie => _societe.SelectedIndex >= 0 ? _societes[_societe.SelectedIndex] : null;
    private Formulaire? FormulaireChoisi => _type.SelectedIndex >= 0 ? _formulaires[_type.SelectedIndex] : null;

    /// <summary>Formulaires gérés pour le régime de la société (ceux d'une déclaration existante restent affichés).</summary>
    private void RemplirTypes()
    {
        // Keeps the form already chosen (or the declaration's form) so it can be reselected after
        // the list is rebuilt for another company. If the new list lacks it, FindIndex gives -1
        // and nothing is selected.
        string? garde = FormulaireChoisi?.Code ?? _d?.Code;
        var c = SocieteChoisie;
        // Without a company the list is empty. The declaration's own code is kept even when that
        // form is no longer managed or belongs to another regime.
        _formulaires = c == null ? new() : Catalogue.Liste.Where(f => f.Code == _d?.Code || (f.Gere && f.Regimes.Contains(c.Regime))).ToList();
        _type.Items.Clear();
        _type.Items.AddRange(_formulaires.Select(f => (object)$"{f.Code} — {f.Intitule}").ToArray());
        _type.SelectedIndex = _formulaires.FindIndex(f => f.Code == garde);
        MajPeriode();
    }

    /// <summary>0 : année seule ; 1 : mois (G50 du réel) ; 2 : trimestre (G50 du réel simplifié, G50 ter).</summary>
    private static int Decoupage(string code, Regime regime) =>
        code == "G50" ? (regime == Regime.Reel ? 1 : 2) : code == "G50 ter" ? 2 : 0;

    private void MajPeriode()
    {
        // Falls back to 0, meaning no period list, until both a form and a company are chosen.
        int decoupage = FormulaireChoisi is { } f && SocieteChoisie is { } c ? Decoupage(f.Code, c.Regime) : 0;
        string libelle = decoupage == 1 ? "Mois" : "Trimestre";
        _lblPeriode.Visible = _periode.Visible = decoupage > 0;
        // Items are rebuilt only when switching between months and quarters; otherwise the current
        // list and its selection stay. With 0 the label keeps its last text, so returning to the
        // same kind of period also keeps the list.
        if (decoupage == 0 || _lblPeriode.Text == libelle) return;
        _lblPeriode.Text = libelle;
        _periode.Items.Clear();
        _periode.Items.AddRange(decoupage == 1 ? Echeances.Mois : Trimestres);
    }

    /// <summary>Contrôle l'étape 1 puis crée la déclaration (brouillon) ; une déclaration existante passe.</summary>
    private bool Creer()
    {
        if (_d != null) return true;
        var c = SocieteChoisie;
        var f = FormulaireChoisi;
        int decoupage = c != null && f != null ? Decoupage(f.Code, c.Regime) : 0;
        // The checks run in order and only the first failure is shown: missing choices, then a G12
        // for a new taxpayer, then a G50 ter for a company not marked as employer, then a missing
        // period.
        string? refus = c == null || f == null ? "Choisissez la société et le type de déclaration."
            : f.Code == "G12" && c.NouveauContribuable ? "Nouveau contribuable : la G12 n'est pas due (art. 3 bis CPF). Déposez seulement la G12 bis, avant le 20 janvier de l'année suivant le début d'activité."
            : f.Code == "G50 ter" && !c.ASalaries ? "La société n'est pas marquée « employeur » : cochez-le dans Mes sociétés → Modifier."
            : decoupage > 0 && _periode.SelectedIndex < 0 ? "Choisissez la période."
            : null;
        if (refus != null)
        {
            Loc.Box(refus, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The year items were added as ints, so the cast holds. When there is no period list, p is
        // 0 and goes unused.
        int an = (int)_annee.SelectedItem;
        int p = _periode.SelectedIndex + 1;
        // Builds the period key: month 3 gives 03/ plus the year, quarter 2 gives T2/ plus the
        // year, and a yearly form gives just the year.
        string periode = decoupage == 1 ? $"{p:00}/{an}" : decoupage == 2 ? $"T{p}/{an}" : $"{an}";
        // Only one declaration may exist per company, form and period; a match blocks creation and
        // points the user to the existing one.
        var existe = _app.Data.Declarations.FirstOrDefault(x => x.SocieteId == c!.Id && x.Code == f!.Code && x.Periode == periode);
        if (existe != null)
        {
            Loc.Box($"Une déclaration {f!.Code} existe déjà pour « {c!.Nom} »\n" +
                    $"{Echeances.LibellePeriode(periode)} (statut : {existe.Statut.ToLowerInvariant()}).\n\n" +
                    "Impossible d'en créer une autre : ouvrez-la depuis Déclarations → Modifier, ou choisissez une autre période.",
                "Déclaration existante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _d = new Declaration { SocieteId = c!.Id, Code = f!.Code, Periode = periode, Regime = c.Regime };
        _d.Lignes = Modeles.LignesInitiales(_d.Code, Regles, _d.Regime);
        // The draft is added to the shared list here, but it is written to storage by the Afficher
        // call that follows.
        _app.Data.Declarations.Add(_d);
        if (_d.Code == "G12 bis")
        {
            // A new G12 bis starts with the forecast turnover taken from the G12 and, for an
            // employer, the IRG taken from the G50 ter forms.
            ReprendreCa();
            if (c.ASalaries) ReprendreIrg();
        }
        return true;
    }

    // ===== Étape 2 : saisie =====

    private Control[] Etape2()
    {
        var d = _d!;
        bool bis = d.Code == "G12 bis", taux = d.Lignes.Any(l => l.CalcParTaux);
        // Lists each column with its header and whether it is shown. Base and Taux appear only
        // when some line is computed by rate; the exempt column only for a company with an
        // exemption and IFU lines; the forecast only for a G12 bis.
        var colonnes = new (string Nom, string Entete, bool Vue)[]
        {
            ("Libelle", "Libellé", true),
            ("Base", bis ? "CA réalisé (DA)" : "Base / CA (DA)", taux),
            ("Exonere", "Dont exonéré (DA)", !string.IsNullOrEmpty(Societe.Exoneration) && d.Lignes.Any(l => l.Famille == "IFU")),
            ("Prevu", "CA prévisionnel G12 (DA)", bis),
            ("Taux", "Taux (%)", taux),
            ("Montant", bis ? "IFU complémentaire (DA)" : "Montant (DA)", true)
        };
        _grille = new DataGridView { Dock = DockStyle.Fill, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false };
        Theme.StyleGrille(_grille);
        foreach (var (nom, entete, _) in colonnes.Where(x => x.Vue))
        {
            var col = new DataGridViewTextBoxColumn { Name = nom, HeaderText = entete, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (nom == "Libelle") col.FillWeight = 150;
            else
            {
                col.ValueType = typeof(decimal);
                col.DefaultCellStyle.Format = "N2";
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            _grille.Columns.Add(col);
        }
        // Creates one grid row per line, in the same order; MajGrille and the change handler use
        // the row index as the line index.
        foreach (var l in d.Lignes)
        {
            var r = _grille.Rows[_grille.Rows.Add()];
            foreach (DataGridViewCell cell in r.Cells)
            {
                string nom = _grille.Columns[cell.ColumnIndex].Name;
                // Cells that Saisissable refuses become read-only and grey.
                if (Saisissable(l, nom)) continue;
                cell.ReadOnly = true;
                cell.Style.BackColor = cell.Style.SelectionBackColor = Grise;
                cell.Style.ForeColor = Theme.Muted;
            }
        }
        // A bad number stays in the cell being edited instead of opening the grid's error box.
        _grille.DataError += (_, e) => e.Cancel = true;
        _grille.CellValueChanged += (_, e) =>
        {
            if (_maj || e.RowIndex < 0) return;
            // Writes the value through Ecrire to the line at the same index. A value that is not a
            // decimal, such as an emptied cell, is written as 0. Changes are ignored during
            // MajGrille and for the header row.
            Ecrire(d.Lignes[e.RowIndex], _grille.Columns[e.ColumnIndex].Name, _grille.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is decimal v ? v : 0m);
            MajGrille();
        };

        // The header panel sizes to its content and does not scroll, so the grid fills the space
        // between it and the totals card.
        var haut = Pile(Titre("Saisie des montants"));
        haut.Dock = DockStyle.Top;
        haut.AutoScroll = false;
        haut.AutoSize = true;
        _lblNotes = Texte("", Theme.Orange);
        // Only a G12 bis gets the import buttons and the notes label. Other forms still create
        // _lblNotes without showing it, so MajGrille can set its text.
        if (bis)
        {
            var boutons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            boutons.Controls.Add(Bouton("Reprendre le CA de la G12", ReprendreCa));
            if (Societe.ASalaries) boutons.Controls.Add(Bouton("Reprendre l'IRG des G50 ter", ReprendreIrg));
            haut.Controls.Add(boutons);
            haut.Controls.Add(_lblNotes);
        }

        var total = new CardPanel { Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(0, 10, 14, 6) };
        _lblTotal = new Label { AutoSize = true, Font = Theme.F(16, FontStyle.Bold), ForeColor = Theme.Navy, Location = new Point(16, 34) };
        _lblInfo = new Label { Dock = DockStyle.Right, Width = 540, ForeColor = Theme.Muted };
        total.Controls.AddRange(new Control[] { new Label { Text = "TOTAL À PAYER", AutoSize = true, Font = Theme.F(9, FontStyle.Bold), ForeColor = Theme.Muted, Location = new Point(16, 10) }, _lblTotal, _lblInfo });
        MajGrille();
        return new Control[] { haut, _grille, total };
    }

    private Button Bouton(string texte, Action action)
    {
        var b = new BoutonRond(texte) { Width = 260, Margin = new Padding(0, 0, 10, 0) };
        b.Click += (_, _) =>
        {
            // The grid is refreshed after the action because the imports change line values that
            // the grid does not yet show.
            action();
            MajGrille();
        };
        return b;
    }

    /// <summary>
    /// Editable cells are Base and Taux for rate lines, the exempt part and forecast for IFU lines,
    /// and Montant for lines that are neither computed by rate nor of family MIN. Libelle is never
    /// editable.
    /// </summary>
    private static bool Saisissable(LigneMontant l, string colonne) => colonne switch
    {
        "Libelle" => false,
        "Base" or "Taux" => l.CalcParTaux,
        "Exonere" or "Prevu" => l.Famille == "IFU",
        _ => !l.CalcParTaux && l.Famille != "MIN"
    };

    /// <summary>
    /// Any column name other than the four listed maps to Montant, in both Lire and Ecrire.
    /// </summary>
    private static decimal Lire(LigneMontant l, string colonne) => colonne switch
    {
        "Base" => l.Base, "Exonere" => l.Exonere, "Prevu" => l.Prevu, "Taux" => l.Taux, _ => l.Montant
    };

    private static void Ecrire(LigneMontant l, string colonne, decimal v)
    {
        switch (colonne)
        {
            case "Base": l.Base = v; break;
            case "Exonere": l.Exonere = v; break;
            case "Prevu": l.Prevu = v; break;
            case "Taux": l.Taux = v; break;
            default: l.Montant = v; break;
        }
    }

    /// <summary>Montants des lignes à taux (sur la part imposable), puis total et message de Calcul.</summary>
    private string Recalculer()
    {
        var d = _d!;
        foreach (var l in d.Lignes.Where(x => x.CalcParTaux))
        {
            // G12 bis: only the turnover above the G12 forecast is taxed, line by line, never below zero.
            decimal imposable = d.Code == "G12 bis" ? Math.Max(0m, l.Base - l.Exonere - (l.Prevu - l.PrevuExo)) : l.Base - l.Exonere;
            // Example: realised 1,000,000, exempt 0, forecast 800,000 with nothing exempt and a
            // rate of 5 % give 200,000 taxable and a Montant of 10,000.00. A realised turnover
            // below the forecast gives 0. The result is rounded to 2 decimals.
            l.Montant = Math.Round(imposable * l.Taux / 100m, 2);
        }
        // The total and its message come from Calcul.Total over all lines; callers store the
        // message in _info, and steps 2 and 3 show it.
        d.Total = Calcul.Total(d.Code, d.Lignes, Regles, out var info, d.Regime);
        return info;
    }

    private void MajGrille()
    {
        _info = Recalculer();
        // While _maj is set, the cell writes below do not reach the change handler. A cell is
        // written only when its value differs, which avoids needless change events.
        _maj = true;
        foreach (DataGridViewRow r in _grille.Rows)
            foreach (DataGridViewCell cell in r.Cells)
            {
                string nom = _grille.Columns[cell.ColumnIndex].Name;
                var l = _d!.Lignes[r.Index];
                // Libelle cells show the label, Montant and editable cells show the line's value,
                // and all other cells stay empty.
                object? v = nom == "Libelle" ? l.Libelle : nom == "Montant" || Saisissable(l, nom) ? Lire(l, nom) : null;
                if (!Equals(cell.Value, v)) cell.Value = v;
            }
        _maj = false;
        _lblTotal.Text = $"{_d!.Total:N2} DA";
        _lblInfo.Text = _info;
        // Only non-empty notes are shown, one per line.
        _lblNotes.Text = string.Join("\n", new[] { _noteCa, _noteIrg }.Where(x => x != ""));
    }

    /// <summary>G12 bis : CA prévisionnel de chaque ligne IFU repris de la G12 de la même société et du même exercice.</summary>
    private void ReprendreCa()
    {
        var d = _d!;
        int an = Echeances.AnneeFiscale(d.Periode);
        // When several G12 declarations exist for the company and fiscal year, the most recently
        // created one is used.
        var g12 = _app.Data.Declarations.Where(x => x.Code == "G12" && x.SocieteId == d.SocieteId && Echeances.AnneeFiscale(x.Periode) == an)
            .OrderByDescending(x => x.DateCreation).FirstOrDefault();
        foreach (var l in d.Lignes.Where(x => x.Famille == "IFU"))
        {
            // Lines are matched by label. An IFU line with no match, or with no G12 at all, gets a
            // forecast of 0.
            var source = g12?.Lignes.FirstOrDefault(x => x.Famille == "IFU" && x.Libelle == l.Libelle);
            l.Prevu = source?.Base ?? 0;
            l.PrevuExo = source?.Exonere ?? 0;
        }
        _noteCa = g12 != null ? "" : $"Aucune G12 trouvée pour cette société et l'exercice {an}. Saisissez le CA prévisionnel à la main, ou laissez-le à zéro (nouveau contribuable : IFU dû en totalité).";
    }

    /// <summary>G12 bis d'un employeur : IRG acquitté = cumul des G50 ter de l'exercice.</summary>
    private void ReprendreIrg()
    {
        var d = _d!;
        int an = Echeances.AnneeFiscale(d.Periode);
        var g50ter = Modeles.G50TerDeLAnnee(_app.Data, d.SocieteId, an);
        decimal cumul = Modeles.CumulIrg(g50ter);
        // The IRG line, found through the fourth salary label, is overwritten only when at least
        // one G50 ter exists; otherwise a value entered by hand stays.
        if (g50ter.Count > 0 && d.Lignes.FirstOrDefault(x => x.Libelle == Modeles.LibellesSalaires[3]) is { } irg) irg.Montant = cumul;
        _noteIrg = g50ter.Count == 0
            ? $"Aucune G50 ter trouvée pour cette société et l'exercice {an}. Créez d'abord les G50 ter trimestrielles, ou saisissez l'IRG à la main."
            : $"IRG cumulé de l'exercice : {cumul:N2} DA sur {g50ter.Count} trimestre(s) (repris dans la G12 bis)";
    }

    // ===== Étape 3 : vérification =====

    private Control[] Etape3()
    {
        var d = _d!;
        var c = Societe;
        bool bis = d.Code == "G12 bis";
        var lignes = new List<string> { $"Société : {c.Nom}   ({c.Regime.Libelle()})", $"Formulaire : {d.Code}", $"Période : {Echeances.LibellePeriode(d.Periode)}", "" };
        // Salary lines, and lines with no amount, base or forecast, are left out of the summary.
        // IFU lines of a G12 bis show the realised turnover, the forecast and the complementary
        // IFU.
        var montants = d.Lignes.Where(l => l.Famille != "SAL" && (l.Montant != 0 || l.Base != 0 || l.Prevu != 0)).Select(l =>
            bis && l.Famille == "IFU"
                ? l.Exonere != 0
                    ? $"{l.Libelle} : réalisé {l.Base:N2} DA (dont exonéré {l.Exonere:N2}), prévisionnel {l.Prevu:N2} DA → IFU complémentaire {l.Montant:N2} DA"
                    : $"{l.Libelle} : réalisé {l.Base:N2} DA, prévisionnel {l.Prevu:N2} DA → IFU complémentaire {l.Montant:N2} DA"
                : l.Exonere != 0 ? $"{l.Libelle} : {l.Montant:N2} DA (CA {l.Base:N2} DA dont exonéré {l.Exonere:N2} DA)"
                : $"{l.Libelle} : {l.Montant:N2} DA").ToList();
        lignes.AddRange(montants.Count > 0 ? montants : new() { "Aucun montant saisi." });
        var sal = d.Lignes.Where(l => l.Famille == "SAL").ToList();
        if (sal.Any(l => l.Montant != 0))
        {
            lignes.Add("");
            lignes.Add("Volet salaires (année N) :");
            // The first salary line is printed as a whole number without DA; the others are
            // printed as amounts.
            lignes.AddRange(sal.Select((l, i) => i == 0 ? $"{l.Libelle} : {l.Montant:N0}" : $"{l.Libelle} : {l.Montant:N2} DA"));
        }
        lignes.Add("");
        lignes.Add($"TOTAL : {d.Total:N2} DA");

        var alertes = new List<string>();
        if (d.Total == 0) alertes.Add("Le total est nul : vérifiez vos montants.");
        if (_info != "") alertes.Add(_info);
        if (bis && c.ASalaries)
        {
            int an = Echeances.AnneeFiscale(d.Periode);
            var g50ter = Modeles.G50TerDeLAnnee(_app.Data, c.Id, an);
            // Lists as T1…T4 every quarter from 1 to 4 that has no G50 ter for the fiscal year.
            var manquants = Enumerable.Range(1, 4).Where(t => !g50ter.Any(x => Modeles.Trimestre(x.Periode) == t)).Select(t => "T" + t).ToList();
            if (manquants.Count > 0) alertes.Add($"Société employeur : G50 ter manquante(s) pour l'exercice {an} ({string.Join(", ", manquants)}).");
            decimal irg = d.Lignes.FirstOrDefault(x => x.Libelle == Modeles.LibellesSalaires[3])?.Montant ?? 0, cumul = Modeles.CumulIrg(g50ter);
            // The comparison is made only when G50 ter forms exist, so an IRG entered by hand
            // without them raises no warning.
            if (g50ter.Count > 0 && irg != cumul)
                alertes.Add($"L'IRG du volet salaires ({irg:N2} DA) diffère du cumul des G50 ter ({cumul:N2} DA) : utilisez « Reprendre l'IRG des G50 ter ».");
        }
        // For an exempt company, flags a G12 or G12 bis in which no line has an exempt part.
        if (!string.IsNullOrEmpty(c.Exoneration) && d.Code.StartsWith("G12") && !d.Lignes.Any(l => l.Exonere != 0))
            alertes.Add("Société exonérée : aucune part exonérée saisie, tout le CA est traité comme imposable.");

        var carte = new CardPanel { AutoSize = true, Padding = new Padding(0, 0, 16, 4), Margin = new Padding(0, 0, 0, 10) };
        var resume = Texte(string.Join("\n", lignes));
        resume.Location = new Point(16, 12);
        carte.Controls.Add(resume);
        var pile = Pile(Titre("Vérification avant dépôt"), carte);
        foreach (var a in alertes) pile.Controls.Add(Texte("⚠ " + a, Theme.Orange));
        pile.Controls.Add(Texte("Montants calculés d'après vos saisies : aide à la préparation, non contractuelle.", Theme.Muted));
        return new Control[] { pile };
    }

    // ===== Étape 4 : finalisation et PDF =====

    private Control[] Etape4()
    {
        var d = _d!;
        var pile = Pile(Titre("Finalisation"), Texte("Statut de la déclaration", Theme.Text, FontStyle.Bold));
        var statuts = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        foreach (var s in Statuts)
        {
            var rb = new RadioButton { Text = s, AutoSize = true, Checked = d.Statut == s, Enabled = Droits.ChangerStatut, Margin = new Padding(0, 0, 24, 0) };
            rb.CheckedChanged += (_, _) =>
            {
                // CheckedChanged also fires when a button is unchecked; only the newly checked
                // button records and saves the status.
                if (!rb.Checked) return;
                d.Statut = s;
                Sauver();
            };
            statuts.Controls.Add(rb);
        }
        pile.Controls.Add(statuts);

        if (d.Code == "G12")
        {
            // The minimum from Calcul is used both in the detail text and in the instalment
            // schedule.
            decimal minimum = Calcul.MinimumApplicable(d.Lignes, Regles, d.Regime);
            var chkMin = new CheckBox { Text = "Paiement intégral du minimum d'imposition (auto-entrepreneur)", AutoSize = true, Checked = d.PaiementMinimum };
            var chkFrac = new CheckBox { Text = "Paiement fractionné de l'IFU (50 % au dépôt, 25 % en septembre, 25 % en décembre)", AutoSize = true, Checked = d.Fractionne };
            var detail = Texte("");
            void Maj()
            {
                // Paying the auto-entrepreneur minimum in full excludes the split payment.
                if (chkMin.Checked) chkFrac.Checked = false;
                chkFrac.Enabled = !chkMin.Checked;
                // The options are stored on the declaration at every change. Maj is also run once
                // when the step is built, to fill the text without saving.
                d.PaiementMinimum = chkMin.Checked;
                d.Fractionne = chkFrac.Checked;
                var t = new List<string>();
                if (d.PaiementMinimum)
                {
                    t.Add($"Paiement intégral du minimum d'imposition : {minimum:N2} DA");
                    t.Add($"IFU dû (calcul réel) : {d.Total:N2} DA");
                    if (d.Total > minimum) t.Add("⚠ L'IFU calculé dépasse le minimum : décochez « Paiement intégral du minimum » pour payer l'IFU en totalité ou en fractionné.");
                }
                else if (d.Fractionne)
                {
                    if (d.Total <= 0) t.Add("⚠ Le fractionnement sera appliqué dès que le total à payer sera calculé.");
                    else t.AddRange(Calcul.Echeancier(d.Total, minimum, true).Select((e, i) => $"Tranche {i + 1} — {e.Libelle} — {e.Montant:N2} DA"));
                    // The warning appears once today is past 30 June of the declaration's fiscal
                    // year.
                    if (DateTime.Today > new DateTime(Echeances.AnneeFiscale(d.Periode), 6, 30))
                        t.Add("⚠ Le 30 juin est dépassé : sauf prorogation de la DGI, le fractionnement est perdu et l'impôt est dû en totalité au dépôt.");
                }
                detail.Text = string.Join("\n", t);
                detail.Visible = t.Count > 0;
            }
            chkMin.CheckedChanged += (_, _) => { Maj(); Sauver(); };
            chkFrac.CheckedChanged += (_, _) => { Maj(); Sauver(); };
            // The full-minimum option is offered only to auto-entrepreneurs; the split-payment
            // option is offered on every G12.
            if (d.Regime == Regime.AutoEntrepreneur) pile.Controls.Add(chkMin);
            pile.Controls.Add(chkFrac);
            pile.Controls.Add(detail);
            Maj();
        }

        pile.Controls.Add(Texte("PDF", Theme.Text, FontStyle.Bold));
        // The PDF buttons appear only when MainForm reports a PDF for this declaration; otherwise
        // a note asks the user to copy the amounts by hand.
        if (_app.PdfDisponible(d))
        {
            pile.Controls.Add(Texte("Le PDF officiel sera rempli avec les informations de la société (en-tête du formulaire). Le texte est écrit directement sur la page : le PDF généré est figé.", Theme.Muted));
            var boutons = new FlowLayoutPanel { AutoSize = true };
            var generer = new BoutonRond("Générer le PDF rempli…", true) { Width = 240, Margin = new Padding(0, 0, 10, 0) };
            var apercu = new BoutonRond("Prévisualiser le PDF") { Width = 220 };
            generer.Click += (_, _) => _app.GenererPdfInteractif(d);
            apercu.Click += (_, _) => _app.ApercuPdf(d);
            boutons.Controls.AddRange(new Control[] { generer, apercu });
            pile.Controls.Add(boutons);
        }
        else
            pile.Controls.Add(Texte("Le remplissage automatique de ce formulaire n'est pas encore disponible : reportez les montants de l'étape précédente sur le formulaire officiel ou sur le portail de télédéclaration.", Theme.Muted));
        return new Control[] { pile };
    }

    // ===== Mise en page partagée =====

    private static FlowLayoutPanel Pile(params Control[] controles)
    {
        // Controls stack top-down without wrapping, and a scroll bar appears when the step is
        // taller than the body.
        var f = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        f.Controls.AddRange(controles);
        return f;
    }

    private static Label Titre(string texte) => Texte(texte, Theme.Navy, FontStyle.Bold, 13);

    /// <summary>
    /// A MaximumSize with height 0 makes long labels wrap at 820 px and grow in height as needed.
    /// </summary>
    private static Label Texte(string texte, Color? couleur = null, FontStyle style = FontStyle.Regular, float taille = 9.5f) => new()
    {
        Text = texte, AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = couleur ?? Theme.Text,
        Font = Theme.F(taille, style), Margin = new Padding(0, 4, 0, 8)
    };
}
