/*
 * Shows the detail page for one payment, either a whole declaration or one of its three tranches.
 * On it the user records, edits or cancels the settlement and attaches, opens or removes a receipt
 * scan. Construire builds the page from the Declaration's current state: the Payee flag, the
 * Reglement for this tranche and the Justificatif found by PaiementsPage.ScanDe. Each action
 * changes that shared Declaration object, updates its status through PaiementsPage.Statut where
 * needed, then calls Sauver. Sauver saves through App.Enregistrer and rebuilds the page from the
 * new state. The caller's retour action is wired to the back button.
 */
namespace DeclarationDGI
{
    /// <summary>Page Paiements · détail : informations, paiement, pièce jointe (scan).</summary>
    public class SaisiePaiementPage : Page
    {
        readonly Declaration d;
        readonly int tranche;       // 0 = déclaration entière, 1-3 = tranche de l'IFU (G12 fractionnée)
        /// <summary>
        /// The amount comes from the caller and is only displayed here; it is not recomputed.
        /// </summary>
        readonly decimal montant;
        readonly System.Action retour;

        public SaisiePaiementPage(MainForm app, Declaration decl, int numTranche,
                                  decimal somme, System.Action fermer) : base(app)
        {
            d = decl;
            tranche = numTranche;
            montant = somme;
            retour = fermer;
            Construire();
        }

        /// <summary>
        /// A declaration marked "Payée" counts as paid for every tranche, matching how Statut
        /// treats "Payée" as mask 7. Otherwise the tranche's bit in TranchesPayees decides, and
        /// tranche 0 depends on the status alone.
        /// </summary>
        bool Payee => d.Statut == "Payée"
            || (tranche > 0 && (d.TranchesPayees & (1 << (tranche - 1))) != 0);

        static Label Texte(string t, bool gras = false) => new()
        {
            Text = t, AutoSize = true, Font = Theme.F(gras ? 12 : 10, gras ? FontStyle.Bold : FontStyle.Regular),
            Margin = new Padding(0, 6, 0, 2)
        };

        static BoutonRond Bouton(string t, bool plein, System.Action a)
        {
            var b = new BoutonRond(t, plein) { Width = 180, Margin = new Padding(0, 8, 8, 0) };
            b.Click += (s, e) => a();
            return b;
        }

        static Label Discret(string t)
        {
            var l = Texte(t);
            l.ForeColor = Theme.Muted;
            // The width is capped at 400 with no height limit, so long notes wrap instead of
            // widening the card.
            l.MaximumSize = new Size(400, 0);
            return l;
        }

        /// <summary>Carte regroupant un groupe d'infos ; renvoie son flux intérieur.</summary>
        static FlowLayoutPanel Carte(Control parent, int largeur)
        {
            // The card grows with its content but is never narrower than largeur. The inner flow
            // is placed at the card's padding offset.
            var carte = new CardPanel { AutoSize = true, MinimumSize = new Size(largeur, 0),
                Padding = new Padding(20, 14, 20, 18), Margin = new Padding(0, 0, 16, 16) };
            var flux = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Location = new Point(20, 14) };
            carte.Controls.Add(flux);
            parent.Controls.Add(carte);
            return flux;
        }

        void Construire()
        {
            // Every existing child is disposed first, because Construire runs again after each
            // save to redraw from the updated declaration.
            foreach (Control c in Controls.Cast<Control>().ToList()) c.Dispose();
            var head = Page.EnTete("Détail du paiement", "Informations, règlement et pièce jointe");
            var back = Bouton("← Retour", false, retour);
            back.Width = 130;
            head.Controls.Add(back);
            Page.Droite(head, back, 4, 0);

            var scroll = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                Padding = new Padding(0, 8, 0, 0) };

            // -- informations de la déclaration --
            var info = Carte(scroll, 896);
            info.Controls.Add(Texte(App.NomSociete(d), true));
            info.Controls.Add(Discret(tranche == 0 ? d.Code : $"{d.Code} · tranche {tranche}/3"));
            info.Controls.Add(Discret("Période : " + Echeances.LibellePeriode(d.Periode)));
            info.Controls.Add(Discret($"Créée le : {d.DateCreation:dd/MM/yyyy}"));
            if (!string.IsNullOrWhiteSpace(d.Note))
                info.Controls.Add(Discret("Note : " + d.Note));
            var gros = Texte($"{montant:N2} DA", true);
            gros.Font = Theme.F(20, FontStyle.Bold);
            gros.ForeColor = Theme.Navy;
            info.Controls.Add(gros);
            info.Controls.Add(Payee
                ? new Badge("Payée", Color.FromArgb(220, 252, 231), Theme.Green)
                : new Badge("À payer", Color.FromArgb(254, 243, 199), Theme.Orange));

            // -- règlement --
            var reg = d.Reglements?.FirstOrDefault(r => r.Tranche == tranche);
            var especes = new RadioButton { Text = "Espèces", AutoSize = true };
            var cheque = new RadioButton { Text = "Chèque", AutoSize = true };
            var lblNumero = Texte("Numéro du chèque");
            var numero = new TextBox { Width = 280, MaxLength = 30 };
            // MaxDate blocks future payment dates. For the same reason, a saved date later than
            // today is shown as today below, since it would fall outside the picker's range.
            var date = new DateTimePicker { Width = 280, Format = DateTimePickerFormat.Short,
                MaxDate = System.DateTime.Today };
            cheque.CheckedChanged += (s, e) =>
                lblNumero.Visible = numero.Visible = cheque.Checked;
            // The cheque number label and field start hidden and appear only while Chèque is
            // checked, including when the saved mode checks it below.
            lblNumero.Visible = numero.Visible = false;
            // The fields are prefilled only for a paid tranche that has a saved settlement;
            // otherwise no payment mode is selected.
            if (Payee && reg != null)
            {
                cheque.Checked = reg.Mode == "Chèque";
                especes.Checked = !cheque.Checked;
                numero.Text = reg.NumeroCheque;
                date.Value = reg.Date.Date > System.DateTime.Today
                    ? System.DateTime.Today : reg.Date.Date;
            }

            var payerBox = Carte(scroll, 440);
            foreach (Control ct in new Control[] { Texte("Moyen de paiement", true),
                especes, cheque, lblNumero, numero, Texte("Date du paiement"), date })
                payerBox.Controls.Add(ct);

            // One row: Mono wraps a flow panel whose width equals its content and then cuts off
            // the second button.
            var boutons = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = new Padding(0, 10, 0, 0) };
            // The same button records a new payment or edits an existing one; only its label
            // depends on Payee.
            boutons.Controls.Add(Bouton(Payee ? "Enregistrer" : "Valider le paiement", true, () =>
            {
                // Rights are checked before any input validation, so a refused user gets no
                // validation message.
                if (!Droits.Paiements) { Droits.Refuser(); return; }
                if (!especes.Checked && !cheque.Checked)
                { Loc.Box("Choisissez un moyen de paiement.", "Paiement"); return; }
                if (cheque.Checked && numero.Text.Trim().Length == 0)
                { Loc.Box("Saisissez le numéro du chèque.", "Paiement"); return; }
                d.Reglements ??= new List<Reglement>();
                // Any earlier settlement for this tranche is removed first, so saving replaces it
                // rather than adding a second entry.
                d.Reglements.RemoveAll(r => r.Tranche == tranche);
                d.Reglements.Add(new Reglement
                {
                    Tranche = tranche, Mode = cheque.Checked ? "Chèque" : "Espèces",
                    NumeroCheque = cheque.Checked ? numero.Text.Trim() : "",
                    Date = date.Value.Date
                });
                // The status changes only for an unpaid tranche. Editing a paid one keeps its
                // status and just replaces the settlement.
                if (!Payee) PaiementsPage.Statut(d, tranche, true);
                Sauver();
            }));
            if (Payee)
                boutons.Controls.Add(Bouton("Marquer à payer", false, () =>
                {
                    if (!Droits.Paiements) { Droits.Refuser(); return; }
                    if (Loc.Box("Annuler ce paiement ?", "Paiement",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    // Cancelling clears the tranche's paid bit, or resets a whole declaration to
                    // "Déposée", and drops the settlement. The attached scan is kept.
                    PaiementsPage.Statut(d, tranche, false);
                    d.Reglements?.RemoveAll(r => r.Tranche == tranche);
                    Sauver();
                }));
            payerBox.Controls.Add(boutons);

            // -- pièce jointe : scan du reçu de paiement de cette tranche --
            var scan = PaiementsPage.ScanDe(d, tranche);
            var scanBox = Carte(scroll, 440);
            scanBox.Controls.Add(Texte("Pièce jointe", true));
            scanBox.Controls.Add(Discret(scan == null ? "Aucun scan joint" : "Joint : " + scan.Nom));
            var scanBt = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(400, 0) };
            // Attaching is offered only once paid. An existing scan can still be opened or removed
            // after the payment has been cancelled.
            if (Payee)
                scanBt.Controls.Add(Bouton("Joindre le scan", false, JoindreScan));
            else
                scanBox.Controls.Add(Discret("Validez le paiement avant de joindre le reçu."));
            if (scan != null)
            {
                string chemin = PaiementsPage.CheminScan(d, scan);
                scanBt.Controls.Add(Bouton("Ouvrir le scan", false, () =>
                {
                    // If the stored file is gone, a message points to the Justificatifs folder
                    // instead of trying to open it.
                    if (System.IO.File.Exists(chemin)) MainForm.Ouvrir(chemin);
                    else Loc.Box("Le fichier du scan est introuvable (dossier Justificatifs).", "Scan");
                }));
                scanBt.Controls.Add(Bouton("Retirer le scan", false, () =>
                {
                    if (!Droits.Paiements) { Droits.Refuser(); return; }
                    if (Loc.Box("Retirer le scan joint à ce paiement ?", "Scan",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    // A failed deletion is ignored, so the entry is still removed from the
                    // declaration.
                    try { System.IO.File.Delete(chemin); } catch { }
                    // Justificatifs cannot be null here, because scan was found in it.
                    d.Justificatifs!.Remove(scan);
                    Sauver();
                }));
            }
            scanBox.Controls.Add(scanBt);

            // Vignette d'aperçu si le scan est une image.
            if (scan != null)
            {
                try
                {
                    string chemin = PaiementsPage.CheminScan(d, scan);
                    // The file is read fully into memory before decoding, and any failure, such as
                    // with a PDF, simply skips the preview. The PictureBox disposes its bitmap
                    // copy when the next Construire disposes the page's controls.
                    using var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(chemin));
                    using var img = Image.FromStream(ms);
                    var pv = new PictureBox { Size = new Size(400, 300), BackColor = Theme.Bg,
                        Margin = new Padding(0, 12, 0, 0), SizeMode = PictureBoxSizeMode.Zoom,
                        Image = new Bitmap(img) };    // copie : on libère le fichier source
                    pv.Disposed += (s, e) => pv.Image?.Dispose();
                    scanBox.Controls.Add(pv);
                }
                catch { /* PDF ou fichier illisible : pas d'aperçu */ }
            }

            Controls.Add(scroll);
            Controls.Add(head);
            // The scroll panel is brought to front so it fills only the space left below the
            // docked header.
            scroll.BringToFront();
        }

        void Sauver()
        {
            App.Enregistrer();
            BeginInvoke(Construire);   // appel hors du gestionnaire d'événement
        }

        void JoindreScan()
        {
            if (!Droits.Paiements) { Droits.Refuser(); return; }
            using var dlg = new OpenFileDialog
            {
                Title = Loc.T("Joindre le scan du reçu de paiement"),
                Filter = "Documents scannés (*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff)|"
                       + "*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff|"
                       + "Tous les fichiers (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                string dossier = System.IO.Path.Combine(DataStore.DossierJustificatifs,
                    d.Id.ToString());
                System.IO.Directory.CreateDirectory(dossier);
                // The stored name follows the pattern T<tranche>_yyyyMMdd_HHmmss plus the original
                // extension. A second attach of the same tranche within the same second overwrites
                // the earlier copy through Copy's overwrite flag.
                string nom = $"T{tranche}_{System.DateTime.Now:yyyyMMdd_HHmmss}"
                           + System.IO.Path.GetExtension(dlg.FileName);
                System.IO.File.Copy(dlg.FileName, System.IO.Path.Combine(dossier, nom), true);
                d.Justificatifs ??= new List<Justificatif>();
                var ancien = PaiementsPage.ScanDe(d, tranche);
                if (ancien != null)
                {
                    // The old file is deleted only when its name differs, since a same-second copy
                    // has already replaced it under that name.
                    if (ancien.Fichier != nom)
                        try { System.IO.File.Delete(PaiementsPage.CheminScan(d, ancien)); } catch { }
                    d.Justificatifs.Remove(ancien);
                }
                // The new entry replaces the old one, keeping a single scan per tranche, while Nom
                // keeps the user's original file name for display.
                d.Justificatifs.Add(new Justificatif
                {
                    Tranche = tranche, Nom = System.IO.Path.GetFileName(dlg.FileName), Fichier = nom
                });
                Sauver();
            }
            catch (System.Exception ex)
            {
                // Failures in creating the folder, copying or saving are reported in a warning box
                // instead of being thrown out of the handler.
                Loc.Box("Impossible de joindre le fichier : " + ex.Message, "Scan", icone: MessageBoxIcon.Warning);
            }
        }
    }
}
