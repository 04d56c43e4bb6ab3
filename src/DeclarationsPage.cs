/*
 * Shows every declaration in a grid, with one header row per fiscal year and the newest year
 * first, narrowed by the shared company filter and a year combo box. Header rows hold the year as
 * an int Tag and declaration rows hold the Declaration itself, so clicks, selection and actions
 * tell them apart by Tag type. Rafraichir reloads the company filter, rebuilds the year list, then
 * refills the grid; Remplir alone redraws from the current data, filters and collapsed years. The
 * bottom buttons act on the current declaration row, and a status change or deletion saves through
 * App and then refreshes the whole page.
 */
using System.Drawing;
using WF = System.Windows.Forms;

namespace DeclarationDGI
{
    // Déclarations regroupées par exercice fiscal (année de la période), plus récent en haut ;
    // chaque ligne indique la société concernée. Clic sur un en-tête d'année : replier/déplier.
    public class DeclarationsPage : Page
    {
        private readonly FiltreSocieteCombo cboFiltre; // entête : filtrer tout le menu Déclarations
        private readonly WF.DataGridView grille = new WF.DataGridView
        {
            ReadOnly = true, SelectionMode = WF.DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, Dock = WF.DockStyle.Fill
        };
        private readonly WF.ComboBox cboAnnee = new WF.ComboBox
        {
            DropDownStyle = WF.ComboBoxStyle.DropDownList, Width = 200,
            Location = new Point(340, 78), Font = Theme.F(10f)
        };
        /// <summary>
        /// True while RechargerAnnees rewrites the year list, so SelectedIndexChanged does not
        /// refill the grid for each intermediate selection; Rafraichir refills once afterwards.
        /// </summary>
        private bool _maj;
        /// <summary>
        /// Years whose header is collapsed; this set outlives each Remplir, so a collapsed year
        /// stays collapsed when the rows are rebuilt.
        /// </summary>
        private readonly HashSet<int> _replies = new HashSet<int>();

        public DeclarationsPage(MainForm app) : base(app)
        {
            WF.Panel head = EnTete("Déclarations", "Suivi de toutes vos déclarations fiscales");
            head.Height = 116;

            BoutonRond nouv = new BoutonRond("+  Nouvelle déclaration", true) { Width = 220 };
            nouv.Click += delegate { App.NouvelleDeclaration(null, null); };
            head.Controls.Add(nouv);
            Droite(head, nouv, 4);

            // Filtrage par société en haut de page.
            cboFiltre = new FiltreSocieteCombo(app) { Location = new Point(0, 78) };
            head.Controls.Add(cboFiltre);
            cboFiltre.UtilisateurChange += delegate { Remplir(); };

            head.Controls.Add(cboAnnee);
            cboAnnee.SelectedIndexChanged += delegate { if (!_maj) Remplir(); };

            Theme.StyleGrille(grille);
            grille.CellClick += delegate(object s, WF.DataGridViewCellEventArgs e)
            {
                // A RowIndex of -1 is the column header; only year rows carry an int Tag, so
                // clicking a declaration row toggles nothing.
                if (e.RowIndex >= 0 && grille.Rows[e.RowIndex].Tag is int a)
                {
                    // Remove returns false when the year was expanded, so this single line toggles
                    // it: expanded years are added (collapsed) and collapsed years are removed.
                    if (!_replies.Remove(a)) _replies.Add(a);
                    Remplir();
                }
            };
            foreach (string t in new[] { "Société", "Formulaire", "Type", "Période", "Total (DA)", "Statut" })
                grille.Columns.Add(t, t);
            // Total aligné à droite (colonne 4) pour que les montants se lisent en colonne.
            grille.Columns[4].DefaultCellStyle.Alignment = WF.DataGridViewContentAlignment.MiddleRight;
            // On a year header Selection is null because the Tag is an int, so Modifier does
            // nothing there.
            grille.CellDoubleClick += delegate(object s, WF.DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Modifier(); };

            // Barre d'actions en BAS (flux horizontal).
            // DockStyle.Bottom + Height 58 + Padding.Top 10 : 48 px de zone d'actions.
            WF.FlowLayoutPanel bas = new WF.FlowLayoutPanel { Dock = WF.DockStyle.Bottom, Height = 58, Padding = new WF.Padding(0, 10, 0, 0) };
            AjouterBouton("Modifier", Modifier, 120);
            AjouterBouton("Générer le PDF", delegate { if (Selection != null) App.GenererPdfInteractif(Selection); }, 160);
            AjouterBouton("Marquer déposée", MarquerDeposee, 170);
            AjouterBouton("Supprimer", Supprimer, 120);

            Controls.Add(grille);
            Controls.Add(bas);
            Controls.Add(head);
            // Docking lays out controls from the back of the z-order, so the grid must be in front
            // to get the space left between head and bas.
            grille.BringToFront();

            void AjouterBouton(string t, Action a, int w = 150)
            {
                BoutonRond b = new BoutonRond(t, false) { Width = w, Margin = new WF.Padding(0, 0, 8, 0) };
                b.Click += delegate { a(); };
                bas.Controls.Add(b);
            }
        }

        /// <summary>
        /// Null when there is no current row or the current row is a year header, which is why
        /// every action checks it first.
        /// </summary>
        private Declaration Selection => grille.CurrentRow?.Tag as Declaration;

        public override void Rafraichir()
        {
            // The year list is rebuilt before filling so that Remplir reads a year choice that
            // matches the current data.
            cboFiltre.Recharger();
            RechargerAnnees();
            Remplir();
        }

        private void RechargerAnnees()
        {
            _maj = true;
            // Conserver le choix courant s'il est toujours valable (rafraîchissements successifs).
            string garder = cboAnnee.SelectedItem as string;
            cboAnnee.Items.Clear();
            cboAnnee.Items.Add("Tous les exercices");
            // Année fiscale de la période.
            foreach (int an in App.Data.Declarations.Select(d => Echeances.AnneeFiscale(d.Periode)).Distinct().OrderByDescending(a => a))
                cboAnnee.Items.Add("Exercice " + an);
            // Keeps the previous year if it still exists, otherwise falls back to all years;
            // because _maj is set, this assignment does not trigger Remplir.
            cboAnnee.SelectedItem = garder != null && cboAnnee.Items.Contains(garder) ? garder : "Tous les exercices";
            _maj = false;
        }

        private void Remplir()
        {
            grille.Rows.Clear();
            // Index 0 is "Tous les exercices" and gives null, meaning no year filter; "Exercice
            // 2023" has its prefix stripped and parses to 2023.
            int? filtreAnnee = cboAnnee.SelectedIndex > 0
                               && int.TryParse(((string)cboAnnee.SelectedItem).Replace("Exercice ", ""), out int an)
                ? an : (int?)null;

            // Regroupement par exercice fiscal (année de la période), plus récent en haut.
            foreach (IGrouping<int, Declaration> g in App.Data.Declarations
                         .Where(d => !App.FiltreId.HasValue || d.SocieteId == App.FiltreId.Value)
                         .Where(d => !filtreAnnee.HasValue || Echeances.AnneeFiscale(d.Periode) == filtreAnnee.Value)
                         .GroupBy(d => Echeances.AnneeFiscale(d.Periode)).OrderByDescending(g => g.Key))
            {
                bool replie = _replies.Contains(g.Key);
                // The count and total cover the whole group even when it is collapsed; for
                // example, totals of 1000 and 2500.5 show "2 décl." and 3500.50, formatted with
                // two decimals in the current culture.
                int idx = grille.Rows.Add($"{(replie ? "▶" : "▼")}  Exercice {g.Key}", $"{g.Count()} décl.", "", "", g.Sum(x => x.Total).ToString("N2"), "");
                WF.DataGridViewRow entete = grille.Rows[idx];
                // This int Tag is what CellClick toggles and what the final selection loop skips.
                entete.Tag = g.Key;
                entete.DefaultCellStyle.BackColor = Color.FromArgb(226, 232, 240);
                // Selection colours equal the normal ones, so a header row never looks selected.
                entete.DefaultCellStyle.SelectionBackColor = Color.FromArgb(226, 232, 240);
                entete.DefaultCellStyle.ForeColor = Theme.Navy;
                entete.DefaultCellStyle.SelectionForeColor = Theme.Navy;
                entete.DefaultCellStyle.Font = Theme.F(10f, FontStyle.Bold);
                entete.Cells[0].Style.Font = Theme.F(10.5f, FontStyle.Bold);
                // A collapsed year keeps only its header row.
                if (replie) continue;

                // Déclarations plus récentes en haut de chaque exercice.
                foreach (Declaration d in g.OrderByDescending(x => x.DateCreation))
                {
                    // The values follow the column order Société, Formulaire, Type, Période,
                    // Total, Statut set up in the constructor.
                    int i = grille.Rows.Add(App.NomSociete(d), d.Code ?? "", Theme.Etiquette(d.Regime),
                        Echeances.LibellePeriode(d.Periode), d.Total.ToString("N2"), d.Statut);
                    WF.DataGridViewRow r = grille.Rows[i];
                    // Selection, Modifier and the other actions read the declaration back from
                    // this Tag.
                    r.Tag = d;
                    // Chaque ligne est teintée selon la couleur du régime auquel elle appartient.
                    r.DefaultCellStyle.BackColor = Theme.TeinteLigne(d.Regime);
                    // Le statut garde sa couleur sémantique (brouillon gris / payée bleu / autres vert).
                    r.Cells[5].Style.ForeColor = d.Statut == "Brouillon" ? Theme.Muted
                        : (d.Statut == "Payée" ? Theme.Blue : Theme.Green);
                }
            }

            // Sélectionner la première DÉCLARATION (Tag de type Declaration), pas un en-tête d'année.
            foreach (WF.DataGridViewRow r in grille.Rows)
                if (r.Tag is Declaration) { grille.CurrentCell = r.Cells[0]; break; }
        }

        private void Modifier()
        {
            // Passing the existing declaration opens it for editing through the same entry point
            // the new-declaration button uses with null.
            if (Selection != null) App.NouvelleDeclaration(Selection, null);
        }

        private void MarquerDeposee()
        {
            // The permission check comes first, so a refused user gets the refusal even when no
            // row is selected.
            if (!Droits.ChangerStatut) { Droits.Refuser(); return; }
            Declaration d = Selection;
            if (d == null) return;
            // Only a draft moves to Déposée; any other status stays as it is, but the data is
            // still saved and the page refreshed.
            if (d.Statut == "Brouillon")
                d.Statut = "Déposée";
            App.Enregistrer();
            Rafraichir();
        }

        private void Supprimer()
        {
            if (!Droits.SupprimerDeclaration) { Droits.Refuser(); return; }
            Declaration d = Selection;
            if (d == null) return;
            // Nothing is removed unless the user answers Yes.
            if (Loc.Box($"Supprimer la déclaration {d.Code} ({Echeances.LibellePeriode(d.Periode)}) ?", "Confirmation",
                WF.MessageBoxButtons.YesNo, WF.MessageBoxIcon.Question) != WF.DialogResult.Yes) return;
            // Attachments are removed by the declaration's Id before the declaration leaves the
            // list.
            DataStore.SupprimerJustificatifs(d.Id);
            // Matching on Id removes every declaration sharing that Id, not just the selected
            // instance.
            App.Data.Declarations.RemoveAll(x => x.Id == d.Id);
            App.Enregistrer();
            Rafraichir();
        }
    }
}
