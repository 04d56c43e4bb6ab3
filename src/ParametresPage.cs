/*
 * Settings page with two cards in a scrolling flow panel. The left card edits the rules for new
 * declarations and the PDF settings held in App.Data.Parametres, and the right card lists the
 * backup files. Rafraichir copies the parameters into the controls and reloads the list;
 * Enregistrer copies the controls back and saves through App. Restaurer saves the current state,
 * has DataStore restore the chosen file, then restarts the application.
 */
namespace DeclarationDGI;

/// <summary>Règles fiscales des nouvelles déclarations, réglages PDF, sauvegardes et restauration.</summary>
public class ParametresPage : Page
{
    /// <summary>
    /// Each box is paired with one parameter in three places: the constructor loop places it,
    /// Rafraichir fills it, and Enregistrer reads it back.
    /// </summary>
    private readonly NumericUpDown tauxProduction = Nombre(), tauxServices = Nombre(), tauxReduit = Nombre(),
        minimumIfu = Nombre(), minimumAuto = Nombre(), plafondIfu = Nombre(), plafondAuto = Nombre(),
        taillePdf = Nombre(0, 1);
    private readonly TextBox urlServeur = new() { Font = Theme.F(10.5f) };
    /// <summary>
    /// Rows carry their FileInfo in Tag, and Restaurer reads it from the current row, so only one
    /// row may be selected.
    /// </summary>
    private readonly DataGridView sauvegardes = new() { ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false, ColumnHeadersVisible = false, Location = new Point(20, 70), Width = 360 };

    public ParametresPage(MainForm app) : base(app)
    {
        var flux = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 8, 0, 0) };

        // -- règles fiscales et réglages des PDF --
        var regles = new CardPanel { Width = 440, Margin = new Padding(0, 0, 16, 16) };
        // y is the top of the next row. Each of the eight rows adds 38, so after the loop y = 20 +
        // 8 × 38 = 324.
        int y = 20;
        foreach (var (libelle, champ) in new[]
        {
            ("Taux IFU — production / vente de biens (%)", tauxProduction),
            ("Taux IFU — autres activités (%)", tauxServices),
            ("Taux IFU — auto-entrepreneur (%)", tauxReduit),
            ("Minimum d'imposition IFU (DA)", minimumIfu),
            ("Minimum auto-entrepreneur (DA)", minimumAuto),
            ("Plafond de CA IFU (DA)", plafondIfu),
            ("Plafond de CA auto-entrepreneur (DA)", plafondAuto),
            ("Taille du texte dans le PDF (pt)", taillePdf)
        })
        {
            // The label sits 4 pixels lower than its box so that the two texts line up.
            regles.Controls.Add(UiAide.Etiq(libelle, 20, y + 4));
            champ.Location = new Point(296, y);
            champ.Width = 130;
            regles.Controls.Add(champ);
            y += 38;
        }
        regles.Controls.Add(UiAide.Etiq("Serveur des formulaires PDF", 20, y + 4));
        urlServeur.Location = new Point(20, y + 26);
        urlServeur.Width = 400;
        regles.Controls.Add(urlServeur);
        var enregistrer = new BoutonRond("Enregistrer", true) { Width = 160, Location = new Point(20, y + 70) };
        enregistrer.Click += (s, e) => Enregistrer();
        regles.Controls.Add(enregistrer);
        // With y = 324, the card is 452 high: the server label is at 328, the text box at 350 and
        // the button at 394. The backup card takes this same height.
        regles.Height = y + 128;
        flux.Controls.Add(regles);

        // -- sauvegardes --
        var carte = new CardPanel { Width = 400, Height = regles.Height, Margin = new Padding(0, 0, 16, 16) };
        carte.Controls.Add(new Label { Text = "Sauvegardes (une par jour automatiquement, 30 conservées)",
            Font = Theme.F(10.5f, FontStyle.Bold), Size = new Size(360, 44), Location = new Point(20, 16) });
        Theme.StyleGrille(sauvegardes);
        sauvegardes.Columns.Add("nom", "");
        sauvegardes.Columns.Add("date", "");
        sauvegardes.Columns[0].FillWeight = 150;
        // 452 − 142 gives 310, so the grid runs from 70 to 380, just above the buttons at 452 − 62
        // = 390.
        sauvegardes.Height = carte.Height - 142;
        carte.Controls.Add(sauvegardes);
        var sauver = new BoutonRond("Sauvegarder maintenant") { Width = 176, Location = new Point(20, carte.Height - 62) };
        // The list is rebuilt after a manual backup so that the new file shows.
        sauver.Click += (s, e) => { App.SauvegarderMaintenant(); ListerSauvegardes(); };
        // At 20 + 176 + 8, this button sits beside the first one, and its right edge ends at 380,
        // like the grid's.
        var restaurer = new BoutonRond("Restaurer la sélection…") { Width = 176, Location = new Point(204, carte.Height - 62) };
        restaurer.Click += (s, e) => Restaurer();
        carte.Controls.Add(sauver);
        carte.Controls.Add(restaurer);
        flux.Controls.Add(carte);

        Controls.Add(flux);
        Controls.Add(EnTete("Paramètres", "Taux et seuils : appliqués aux NOUVELLES déclarations (les déclarations existantes gardent leurs règles) — à vérifier selon la loi de finances"));
        // WinForms docks controls from the back of the z-order to the front, so bringing the Fill
        // panel to the front leaves it only the room the header does not take.
        flux.BringToFront();
    }

    public override void Rafraichir()
    {
        var p = App.Data.Parametres;
        tauxProduction.Value = p.TauxIfuProduction;
        tauxServices.Value = p.TauxIfuServices;
        tauxReduit.Value = p.TauxIfuReduit;
        minimumIfu.Value = p.MinimumIfu;
        minimumAuto.Value = p.MinimumAutoEntrepreneur;
        plafondIfu.Value = p.PlafondIfu;
        plafondAuto.Value = p.PlafondAutoEntrepreneur;
        taillePdf.Value = p.TaillePolicePdf;
        urlServeur.Text = p.UrlServeur;
        ListerSauvegardes();
    }

    /// <summary>
    /// Rows.Add returns the index of the new row, which is used to attach the FileInfo. Rows follow
    /// the order DataStore.ListeSauvegardes returns.
    /// </summary>
    private void ListerSauvegardes()
    {
        sauvegardes.Rows.Clear();
        foreach (var f in DataStore.ListeSauvegardes())
            sauvegardes.Rows[sauvegardes.Rows.Add(f.Name, f.LastWriteTime.ToString("dd/MM/yyyy HH:mm"))].Tag = f;
    }

    private void Enregistrer()
    {
        // Only the current rules change: each declaration keeps the copy frozen at its creation.
        var p = App.Data.Parametres;
        p.TauxIfuProduction = tauxProduction.Value;
        p.TauxIfuServices = tauxServices.Value;
        p.TauxIfuReduit = tauxReduit.Value;
        p.MinimumIfu = minimumIfu.Value;
        p.MinimumAutoEntrepreneur = minimumAuto.Value;
        p.PlafondIfu = plafondIfu.Value;
        p.PlafondAutoEntrepreneur = plafondAuto.Value;
        p.TaillePolicePdf = taillePdf.Value;
        p.UrlServeur = urlServeur.Text.Trim();
        // The values are first written into the parameters object in memory; this call stores
        // them.
        App.Enregistrer();
        Loc.Box("Paramètres enregistrés. Ils s'appliquent aux nouvelles déclarations ; les déclarations existantes conservent leurs règles d'origine.",
            "Paramètres", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Restaurer()
    {
        // Nothing is restored when no row is current or its Tag holds no FileInfo.
        if (sauvegardes.CurrentRow?.Tag is not FileInfo f) { Loc.Box("Sélectionnez une sauvegarde.", "Restaurer"); return; }
        if (Loc.Box($"Restaurer « {f.Name} » ?\n\nL'état actuel est sauvegardé avant restauration, puis l'application redémarre.",
            "Restaurer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // If either the save or the restore throws, a warning is shown and the application keeps
        // running without a restart.
        try
        {
            // The current data is written first, so the copy made before restoring holds it.
            App.Enregistrer();
            DataStore.Restaurer(f);
        }
        catch (Exception ex)
        {
            Loc.Box($"Restauration impossible : {ex.Message}", "Restaurer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        App.RedemarrerApresRestauration();
    }
}
