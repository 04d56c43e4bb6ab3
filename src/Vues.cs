/*
 * Provides the shared base for the application's pages, the overview dashboard built from the
 * current data, and a company picker kept in step with the main form's filter. Each page receives
 * the MainForm, reads App.Data and rebuilds its content when Rafraichir is called. The dashboard
 * discards and recreates all its controls on each refresh, using the deadlines computed for today.
 * The combo box writes the user's choice to the form through SetFiltre and re-reads the form's
 * filter whenever FiltreChange fires, using a flag so its own reloads are not taken as user
 * choices.
 */
using System.Windows.Forms;

namespace DeclarationDGI;

public abstract class Page : UserControl
{
    /// <summary>
    /// Host form through which subclasses reach the data and the current filter.
    /// </summary>
    protected readonly MainForm App;
    protected Page(MainForm app) { App = app; Dock = DockStyle.Fill; BackColor = Theme.Bg; Padding = new Padding(28, 22, 28, 18); DoubleBuffered = true; }
    /// <summary>
    /// Does nothing by default; derived pages override it to rebuild their content from App.Data.
    /// </summary>
    public virtual void Rafraichir() { }
    /// <summary>Rend les libellés longs visibles jusqu'au bout : largeur de travail = zone dispo moins la barre de défilement.</summary>
    protected static void Ajuster(FlowLayoutPanel f)
    {
        // Only autosized labels keep their natural width; every other control is stretched.
        // Example: client width 800, margins 0, scrollbar 17 gives 783; a very narrow panel still
        // gets 120.
        foreach (Control c in f.Controls) if (c is not Label { AutoSize: true }) c.Width = Math.Max(120, f.ClientSize.Width - c.Margin.Horizontal - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
    }

    protected static Panel EnTete(string titre, string sous) => new Panel { Dock = DockStyle.Top, Height = 74, Controls = { new Label { Text = titre, Font = Theme.F(16, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) }, new Label { Text = sous, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(2, 38) } } };

    /// <summary>Colle un contrôle au bord droit de son conteneur et le repositionne aussi au redimensionnement.</summary>
    protected static Action Droite(Control parent, Control c, int y, int marge = 0)
    {
        // Autosized controls are measured with PreferredSize, others with Width. Example: parent
        // 400 wide, badge 80 wide, margin 14 gives x = 306.
        void place() { int w = c.AutoSize ? c.PreferredSize.Width : c.Width; c.Location = new Point(parent.ClientSize.Width - w - marge, y); }
        // Each call adds a new Resize handler, so calling it twice for the same control places it
        // twice. The returned action lets a caller reposition the control after its size changes.
        parent.Resize += (s, e) => place();
        place();
        return place;
    }

    protected static void Centrer(Control parent, Control c, int y)
    {
        // The left edge is clamped to 0, so a control wider than its parent stays anchored to the
        // left instead of going off screen.
        void place() { int w = c.AutoSize ? c.PreferredSize.Width : c.Width; c.Location = new Point(Math.Max(0, (parent.ClientSize.Width - w) / 2), y); }
        parent.Resize += (s, e) => place();
        place();
    }

    /// <summary>
    /// NumericUpDown keeps its default Minimum of 0, so the initial value must lie between 0 and
    /// 1e12, or setting Value throws.
    /// </summary>
    protected static NumericUpDown Nombre(decimal valeur = 0, int decimales = 2) => new() { Maximum = 1e12M, DecimalPlaces = decimales, ThousandsSeparator = true, Value = valeur, Font = Theme.F(10.5f), Width = 200 };
}

public class VueGeneralePage : Page
{
    private readonly FlowLayoutPanel flow;
    public VueGeneralePage(MainForm app) : base(app)
    {
        flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Controls.Add(flow);
        flow.SizeChanged += (s, e) => Ajuster(flow);   // les libellés longs s'adaptent au panneau (pas de coupure)
    }

    private static CardPanel Tuile(string nombre, string libelle, Color fond, Color couleur) => new()
    {
        Dock = DockStyle.Fill, BackColor = fond, Bordure = fond, Margin = new Padding(0, 0, 8, 8),
        Controls =
        {
            new Label { Text = nombre, Font = Theme.F(20, FontStyle.Bold), ForeColor = couleur, AutoSize = true, Location = new Point(14, 10), BackColor = Color.Transparent },
            new Label { Text = libelle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 56), BackColor = Color.Transparent }
        }
    };

    public override void Rafraichir()
    {
        var d = App.Data;
        var ech = Echeances.Calculer(d, DateTime.Today);
        // Every status other than "Brouillon" counts as deposited.
        int brouillon = d.Declarations.Count(x => x.Statut == "Brouillon"), deposees = d.Declarations.Count(x => x.Statut != "Brouillon");
        int proches = ech.Count(e => e.Etat == "Proche"), retard = ech.Count(e => e.Etat == "En retard");

        // Layout is suspended so that rebuilding all the controls triggers a single layout pass at
        // ResumeLayout.
        flow.SuspendLayout();
        // The old labels and cards are released: disposing removes them from the panel.
        foreach (Control c in flow.Controls.Cast<Control>().ToList()) c.Dispose();
        flow.Controls.Clear();

        flow.Controls.Add(new Label { Text = "Bonjour !", Font = Theme.F(16, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
        flow.Controls.Add(new Label { Text = "Voici la situation fiscale de vos sociétés.", ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 0, 0, 14) });

        // Bloc bien séparé du reste
        var bloc = new CardPanel { Height = 100, Margin = new Padding(0, 0, 0, 12) };
        bloc.Controls.Add(new Label { Text = "SOCIÉTÉS GÉRÉES", ForeColor = Theme.Muted, Font = Theme.F(8.5f), AutoSize = true, Location = new Point(14, 10) });
        // Archived companies (Cloturee) are left out of the active count.
        bloc.Controls.Add(new Label { Text = d.Societes.Count(x => !x.Cloturee).ToString(), Font = Theme.F(22, FontStyle.Bold), ForeColor = Theme.Navy, AutoSize = true, Location = new Point(12, 28) });
        bloc.Controls.Add(new Label { Text = "Dossiers actifs", ForeColor = Theme.Muted, Font = Theme.F(8.5f), AutoSize = true, Location = new Point(14, 72) });
        flow.Controls.Add(bloc);

        var grille = new TableLayoutPanel { Height = 190, ColumnCount = 2, RowCount = 2, Margin = new Padding(0, 0, 0, 8) };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grille.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grille.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // The "00" format pads counts to two digits: 3 becomes "03", 12 stays "12".
        grille.Controls.Add(Tuile(brouillon.ToString("00"), "À préparer", Color.FromArgb(239, 246, 255), Theme.Blue), 0, 0);
        grille.Controls.Add(Tuile(deposees.ToString("00"), "Déposées", Color.FromArgb(236, 253, 245), Theme.Green), 1, 0);
        grille.Controls.Add(Tuile(proches.ToString("00"), "Échéances proches", Color.FromArgb(255, 247, 237), Theme.Orange), 0, 1);
        grille.Controls.Add(Tuile(retard.ToString("00"), "En retard", Color.FromArgb(254, 242, 242), Theme.Red), 1, 1);
        flow.Controls.Add(grille);

        flow.Controls.Add(new Label { Text = "Prochaines échéances", Font = Theme.F(13, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 10, 0, 8) });

        // Keeps the first six deadlines that are not deposited, in the order Echeances.Calculer
        // returned them.
        var next = ech.Where(e => e.Etat != "Déposée").Take(6).ToList();
        if (next.Count == 0) flow.Controls.Add(new Label { Text = "Aucune échéance à venir pour le moment.", ForeColor = Theme.Muted, AutoSize = true });
        foreach (var e in next)
        {
            var c = new CardPanel { Height = 58, Margin = new Padding(0, 0, 0, 6), BackColor = Color.FromArgb(248, 250, 252) };
            c.Controls.Add(new Label { Text = e.Libelle, Font = Theme.F(10, FontStyle.Bold), AutoSize = true, Location = new Point(14, 8), BackColor = Color.Transparent });
            c.Controls.Add(new Label { Text = $"{e.Societe.Nom} · {e.Date:dd/MM/yyyy}", ForeColor = Theme.Muted, Font = Theme.F(8.5f), AutoSize = true, Location = new Point(14, 32), BackColor = Color.Transparent });
            var (fond, couleur) = Echeances.CouleursEtat(e.Etat);
            var badge = new Badge(e.Etat, fond, couleur);
            c.Controls.Add(badge);
            // Anchors the status badge 14 pixels from the card's right edge and keeps it there
            // when the card is resized.
            Droite(c, badge, 18, 14);
            flow.Controls.Add(c);
        }
        flow.ResumeLayout();
        // Widths are applied after ResumeLayout so they cover the newly added controls. The grid
        // is then set to the full width minus the scrollbar.
        Ajuster(flow);
        grille.Width = Math.Max(120, flow.ClientSize.Width - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth);
    }
}

public class FiltreSocieteCombo : ComboBox
{
    private readonly MainForm _app;
    /// <summary>
    /// Set to true while the list is rebuilt in code, so the SelectedIndexChanged this causes is
    /// not sent back to the form as a user choice.
    /// </summary>
    private bool _maj;
    public event Action? UtilisateurChange;

    public FiltreSocieteCombo(MainForm app)
    {
        _app = app;
        DropDownStyle = ComboBoxStyle.DropDownList;
        Width = 300;
        Font = Theme.F(10);
        Recharger();
        // Index 0 clears the filter; index i maps to Societes[i - 1]. For example, index 2 selects
        // the second company's Id.
        SelectedIndexChanged += (s, e) => { if (!_maj) { _app.SetFiltre(SelectedIndex > 0 ? _app.Data.Societes[SelectedIndex - 1].Id : null); UtilisateurChange?.Invoke(); } };
        _app.FiltreChange += Synchroniser;
        // Unsubscribing on disposal stops the form from calling back into a combo box that has
        // been destroyed.
        Disposed += (s, e) => _app.FiltreChange -= Synchroniser;
    }

    public void Recharger() { _maj = true; Synchro(); _maj = false; }
    private void Synchroniser() { _maj = true; Synchro(); _maj = false; }

    private void Synchro()
    {
        Items.Clear();
        Items.Add("Toutes les sociétés");
        // Items follow the order of Societes exactly, which keeps the offset of one used when
        // reading the selection valid.
        foreach (var c in _app.Data.Societes) Items.Add((string.IsNullOrWhiteSpace(c.Nom) ? "(sans nom)" : c.Nom) + (c.Cloturee ? " (archivée)" : ""));
        // Si la société filtrée n'est plus dans la liste, on affiche "Toutes"
        int i = _app.FiltreId == null ? 0 : _app.Data.Societes.FindIndex(x => x.Id == _app.FiltreId) + 1;
        // An Id that is not found gives FindIndex -1, then i = 0, so the selection falls back to
        // "Toutes les sociétés".
        SelectedIndex = (i <= 0 || i >= Items.Count) ? 0 : i;
    }
}
