/* Paiements (menu « Paiements ») :
 *  - vue d'ensemble des versements à encaisser (filtre société) ;
 *  - page détail rassemblant infos, paiement, mode et dates, scan.
 */
namespace DeclarationDGI
{
    public class PaiementsPage : Page
    {
        /// <summary>
        /// Stored in each grid row's Tag. Tranche 0 means the whole declaration, otherwise it is
        /// the tranche number shown as n/3. Payee is the paid state computed when the row was
        /// filled.
        /// </summary>
        record LignePaiement(Declaration D, int Tranche, bool Payee);

        readonly FiltreSocieteCombo cboFiltre;
        readonly DataGridView grille = new() { ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, Dock = DockStyle.Fill };
        readonly Label lblTotal = new()
        {
            AutoSize = true, Font = Theme.F(11, FontStyle.Bold), ForeColor = Theme.Navy
        };

        public PaiementsPage(MainForm app) : base(app)
        {
            var head = Page.EnTete("Paiements", "Montants à verser et règlements effectués");
            head.Height = 116;
            cboFiltre = new FiltreSocieteCombo(app) { Location = new Point(0, 78) };
            head.Controls.Add(cboFiltre);
            // Changing the company filter only refills the grid; reloading the combo's choices
            // happens in Rafraichir.
            cboFiltre.UtilisateurChange += Remplir;
            lblTotal.Location = new Point(320, 82);
            head.Controls.Add(lblTotal);

            Theme.StyleGrille(grille);
            foreach (string c in new[]
            { "Société", "Formulaire", "Période", "Montant (DA)", "Paiement", "Moyen de paiement" })
                grille.Columns.Add(c, c);
            // Index 3 is the "Montant (DA)" column from the header list above, right-aligned so
            // the N2 amounts line up.
            grille.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grille.Columns.Add("colScan", "Scan joint");
            grille.Columns["colScan"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Cliquer, ou appuyer sur Entrée : ouvrir la page Paiements · détail.
            grille.CellClick += (s, e) => { if (e.RowIndex >= 0) Detail(); };
            grille.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.Handled = true; Detail(); }
            };
            grille.Cursor = Cursors.Hand;
            Controls.Add(grille);
            Controls.Add(head);
            // The grid is brought to front after the header is added so that, with the header
            // docked, the filled grid takes only the space left below it.
            grille.BringToFront();
        }

        /// <summary>
        /// Returns null when no row is current or the row's Tag is not a LignePaiement, and Detail
        /// then does nothing.
        /// </summary>
        LignePaiement? Selection => grille.CurrentRow?.Tag as LignePaiement;

        public override void Rafraichir()
        {
            // The filter's choices are reloaded before refilling, so Remplir reads an up-to-date
            // App.FiltreId.
            cboFiltre.Recharger();
            Remplir();
        }

        void Remplir()
        {
            int keep = grille.CurrentRow?.Index ?? -1;   // garder la position curseur
            grille.Rows.Clear();
            decimal aPayer = 0;
            // Only non-draft declarations with a positive total are listed, newest first. A null
            // App.FiltreId shows every company.
            foreach (var d in App.Data.Declarations
                .Where(d => d.Statut != "Brouillon" && d.Total > 0
                            && (App.FiltreId == null || d.SocieteId == App.FiltreId))
                .OrderByDescending(x => x.DateCreation))
            {
                var tr = Tranches.De(App.Data, d);
                // When Tranches.De returns null, the declaration is one row that counts as paid
                // only if Statut is "Payée". Otherwise each tranche gets its own row with its own
                // paid flag. For example, tranches of 100, 200 and 300 with only the first paid
                // add 500 to the remaining total.
                if (tr == null)
                {
                    bool pay = d.Statut == "Payée";
                    if (!pay) aPayer += d.Total;
                    int i = grille.Rows.Add(App.NomSociete(d), d.Code, Echeances.LibellePeriode(d.Periode),
                        d.Total.ToString("N2"), pay ? "Payée" : "À payer", TexteMode(d, 0, pay), TexteScan(d, 0));
                    grille.Rows[i].Tag = new LignePaiement(d, 0, pay);
                    // Cells[4] is the "Paiement" column: green when paid, orange when still to
                    // pay.
                    grille.Rows[i].Cells[4].Style.ForeColor = pay ? Theme.Green : Theme.Orange;
                }
                else
                {
                    foreach (var t in tr)
                    {
                        if (!t.Payee) aPayer += t.Montant;
                        int i = grille.Rows.Add(App.NomSociete(d),
                            $"{d.Code}  ·  tranche {t.Numero}/3", Echeances.LibellePeriode(d.Periode),
                            t.Montant.ToString("N2"), t.Payee ? "Payée" : "À payer",
                            TexteMode(d, t.Numero, t.Payee), TexteScan(d, t.Numero));
                        grille.Rows[i].Tag = new LignePaiement(d, t.Numero, t.Payee);
                        grille.Rows[i].Cells[4].Style.ForeColor = t.Payee ? Theme.Green : Theme.Orange;
                    }
                }
            }
            lblTotal.Text = $"Reste à payer : {aPayer:N2} DA";
            // The saved index is reapplied only while it is still in range, because a new filter
            // can leave fewer rows. The row at that index may now hold a different declaration.
            if (keep >= 0 && keep < grille.Rows.Count)
                grille.CurrentCell = grille.Rows[keep].Cells[0];   // position d'origine
        }

        // ---- helpers partagés ----
        internal static Justificatif? ScanDe(Declaration d, int tranche)
            => d.Justificatifs?.FirstOrDefault(j => j.Tranche == tranche);

        /// <summary>
        /// Scans are stored under DossierJustificatifs in a subfolder named after the declaration
        /// Id. The file name is j.Fichier, not the user's original name.
        /// </summary>
        internal static string CheminScan(Declaration d, Justificatif j)
            => System.IO.Path.Combine(DataStore.DossierJustificatifs, d.Id.ToString(), j.Fichier);

        static string TexteScan(Declaration d, int tranche)
        {
            var j = ScanDe(d, tranche);
            return j == null ? "—" : "Joint : " + j.Nom;
        }

        static string TexteMode(Declaration d, int tranche, bool payee)
        {
            // A mode is shown only for paid rows. An unpaid row shows a dash even if a Reglement
            // still exists for that tranche.
            var r = payee ? d.Reglements?.FirstOrDefault(x => x.Tranche == tranche) : null;
            if (r == null) return "—";
            return r.Mode == "Chèque" ? "Chèque n° " + r.NumeroCheque : r.Mode;
        }

        /// <summary>Ouvre la page Paiements · détail de la sélection.</summary>
        void Detail()
        {
            var sel = Selection;
            if (sel == null) return;
            // Tranche 0 uses the declaration total. A tranche reads its amount from the list
            // returned by Tranches.De at position Tranche - 1.
            decimal montant = sel.Tranche == 0
                ? sel.D.Total
                : Tranches.De(App.Data, sel.D)[sel.Tranche - 1].Montant;
            // Opening is deferred with BeginInvoke so it runs after the click or key handler has
            // returned.
            BeginInvoke(() => App.OuvrirPaiement(sel.D, sel.Tranche, montant));
        }

        internal static void Statut(Declaration d, int tranche, bool payee)
        {
            if (tranche == 0)
            {
                // A whole declaration switches between "Payée" and "Déposée", and its tranche mask
                // is reset to 0.
                d.Statut = payee ? "Payée" : "Déposée";
                d.TranchesPayees = 0;
            }
            else
            {
                // Tranche n maps to bit n-1, so tranches 1, 2 and 3 are bits 1, 2 and 4, and 7
                // means all three are paid.
                int bit = 1 << (tranche - 1);
                int masque = d.Statut == "Payée" ? 7 : d.TranchesPayees;   // historique
                // Example: a "Payée" declaration whose tranche 2 is marked unpaid starts from 7,
                // clears bit 2 to give 5, and becomes "Déposée". Marking tranche 3 paid on mask 3
                // gives 7 and sets "Payée".
                masque = payee ? masque | bit : masque & ~bit;
                // Masking with 7 keeps only the three tranche bits.
                d.TranchesPayees = masque & 7;
                d.Statut = d.TranchesPayees == 7 ? "Payée" : "Déposée";
            }
        }
    }
}
