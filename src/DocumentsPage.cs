/*
 * Lists the catalogue of official PDF forms in a grid, opens the selected form, and downloads
 * every form into the local forms folder. The constructor builds the grid and a bottom bar of
 * buttons. Rafraichir refills the rows from Catalogue.Liste and stores each Formulaire in its
 * row's Tag, which Selection and OuvrirFormulaire read back. Recolter fetches the forms one after
 * another, then calls Rafraichir so the "PDF local" column shows the new files.
 */
using System.Net.Http;

namespace DeclarationDGI;

/// <summary>Formulaires officiels de la DGI : catalogue, ouverture, récolte depuis le serveur.</summary>
public class DocumentsPage : Page
{
    /// <summary>
    /// Single full-row selection, because Selection takes the whole current row's Tag as the chosen
    /// form.
    /// </summary>
    private readonly DataGridView grille = new() { ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false, Dock = DockStyle.Fill };
    private readonly Label lblEtat = new() { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(8, 20, 0, 0) };
    private readonly BoutonRond btnRecolter;

    public DocumentsPage(MainForm app) : base(app)
    {
        var head = EnTete("Documents", "Formulaires officiels de la DGI (PDF)");

        Theme.StyleGrille(grille);
        foreach (string c in new[] { "Code", "Intitulé", "Périodicité", "Régime(s)", "PDF local" })
            grille.Columns.Add(c, c);
        // The weights are relative to each other: Intitulé (200) gets five times the share of Code
        // or PDF local (40).
        grille.Columns[0].FillWeight = 40;
        grille.Columns[1].FillWeight = 200;
        grille.Columns[4].FillWeight = 40;
        // RowIndex is -1 on the header row, so a double-click on a header opens nothing.
        grille.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OuvrirFormulaire(); };

        var bas = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(0, 10, 0, 0) };
        // Bouton adds each button to bas in call order, so the buttons read left to right as
        // written here, with lblEtat after them.
        Bouton("Ouvrir le formulaire", OuvrirFormulaire, 180);
        // Kept in a field so that Recolter can disable it while the downloads run.
        btnRecolter = Bouton("Récolter les PDF", Recolter, 170);
        Bouton("Page officielle DGI", () => MainForm.Ouvrir(Catalogue.PageDgi), 180);
        Bouton("Dossier local", () =>
        {
            // The folder only exists once a form has been copied or downloaded.
            Directory.CreateDirectory(DataStore.DossierFormulaires);
            MainForm.Ouvrir(DataStore.DossierFormulaires);
        }, 140);
        bas.Controls.Add(lblEtat);

        Controls.Add(grille);
        Controls.Add(bas);
        Controls.Add(head);
        // Brought to the front so it is docked last and its Fill takes only the space left by bas
        // and head.
        grille.BringToFront();

        BoutonRond Bouton(string t, Action a, int w)
        {
            var b = new BoutonRond(t) { Width = w, Margin = new Padding(0, 0, 8, 0) };
            b.Click += (s, e) => a();
            bas.Controls.Add(b);
            return b;
        }
    }

    private Formulaire? Selection => grille.CurrentRow?.Tag as Formulaire;

    private static string Embarque(Formulaire f) => Path.Combine(AppContext.BaseDirectory, "Formulaires", f.NomFichier);

    public override void Rafraichir()
    {
        // Rows.Clear loses the current row, so its index is kept and restored at the end. That
        // happens only if the index still exists; with no current row it is 0, the first row.
        int garder = grille.CurrentRow?.Index ?? 0;
        grille.Rows.Clear();
        foreach (var f in Catalogue.Liste)
        {
            // File.Exists runs on every refresh, so files added or removed outside the program
            // show up too.
            bool local = File.Exists(App.CheminLocal(f));
            int i = grille.Rows.Add(f.Code, f.Intitule, f.Periodicite,
                string.Join(" · ", f.Regimes.Select(Theme.Etiquette)), local ? "Oui" : "Non");
            grille.Rows[i].Tag = f;
            grille.Rows[i].Cells[4].Style.ForeColor = local ? Theme.Green : Theme.Muted;
        }
        if (garder < grille.Rows.Count) grille.CurrentCell = grille.Rows[garder].Cells[0];
    }

    private void OuvrirFormulaire()
    {
        var f = Selection;
        if (f == null) return;
        // The local copy first, then the program's own copy, then the DGI's link.
        if (File.Exists(App.CheminLocal(f))) MainForm.Ouvrir(App.CheminLocal(f));
        else if (File.Exists(Embarque(f))) MainForm.Ouvrir(Embarque(f));
        else MainForm.Ouvrir(f.UrlPdf ?? Catalogue.PageDgi);
    }

    /// <summary>
    /// Errors are collected per form and do not stop the loop. The finally re-enables the button
    /// even if the folder cannot be created.
    /// </summary>
    private async void Recolter()
    {
        btnRecolter.Enabled = false;
        int recus = 0;
        var echecs = new List<string>();
        try
        {
            Directory.CreateDirectory(DataStore.DossierFormulaires);
            // The 60-second timeout applies to each request, not to the whole batch.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            foreach (var f in Catalogue.Liste)
            {
                lblEtat.Text = $"Téléchargement de {f.NomFichier}…";
                try
                {
                    // The write happens only after the whole file has arrived, so a failed
                    // download leaves any existing local copy untouched.
                    var octets = await http.GetByteArrayAsync(App.UrlServeur(f));
                    await File.WriteAllBytesAsync(App.CheminLocal(f), octets);
                    recus++;
                }
                catch (Exception ex) { echecs.Add($"{f.NomFichier} : {ex.Message}"); }
            }
        }
        finally { btnRecolter.Enabled = true; }
        // The label counts successes only; the message box lists each failure with its exception
        // message and uses the warning icon if there was at least one.
        lblEtat.Text = $"{recus} formulaire(s) téléchargé(s)";
        Rafraichir();
        var texte = $"{recus} PDF téléchargé(s) depuis {App.Data.Parametres.UrlServeur}.";
        if (echecs.Count > 0) texte += "\n\nÉchecs :\n" + string.Join("\n", echecs);
        Loc.Box(texte, "Récolte des formulaires", MessageBoxButtons.OK,
            echecs.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
}
