/*
 * Shows one card per company, hiding closed (archived) companies unless the checkbox is ticked,
 * and ends the list with a card for adding a company. Rafraichir updates the header badge counts,
 * computes deadlines for today once, then disposes and rebuilds every card. Each card's pending
 * figure adds the company's draft declarations to its deadlines marked Proche or En retard that
 * have no declaration yet with the same code and period. Links on each card pass that company to
 * App to open, edit, close or reactivate it, and the add card calls App.AjouterSociete.
 */
using System.Drawing;
using WF = System.Windows.Forms;

namespace DeclarationDGI
{
    public class SocietesPage : Page
    {
        /// <summary>
        /// Top-down without wrapping stacks the cards in a single column that scrolls vertically.
        /// </summary>
        private readonly WF.FlowLayoutPanel flow;
        private readonly Badge badgeNombre;
        private readonly WF.CheckBox chkArch;
        /// <summary>
        /// Repositioning action returned by Droite; Rafraichir calls it after the badge text, and
        /// so its width, changes.
        /// </summary>
        private readonly Action placeBadge;
        private bool _voirArchives;

        public SocietesPage(MainForm app) : base(app)
        {
            flow = new WF.FlowLayoutPanel
            {
                Dock = WF.DockStyle.Fill,
                FlowDirection = WF.FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };

            WF.Panel head = EnTete("Mes sociétés", "Gérez vos dossiers fiscaux");
            badgeNombre = new Badge("0 société", Color.FromArgb(220, 252, 231), Color.FromArgb(21, 128, 61));
            head.Controls.Add(badgeNombre);
            // Stores the action so that later text changes can reposition the badge.
            placeBadge = Droite(head, badgeNombre, 8);

            chkArch = new WF.CheckBox
            {
                Text = "Afficher les sociétés archivées",
                AutoSize = true,
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent
            };
            head.Controls.Add(chkArch);
            Droite(head, chkArch, 40);
            // Ticking or unticking stores the choice and rebuilds all cards.
            chkArch.CheckedChanged += delegate { _voirArchives = chkArch.Checked; Rafraichir(); };

            Controls.Add(flow);
            Controls.Add(head);
            flow.BringToFront();  // DockStyle.Fill : occupe l'espace restant sous l'en-tête
            // Ajuster runs on every size change of the panel as well as after each rebuild.
            flow.SizeChanged += delegate { Ajuster(flow); };
        }

        public override void Rafraichir()
        {
            DonneesApp data = App.Data;
            // Les sociétés clôturées (donc archivées) n'apparaissent pas sauf si la case est cochée.
            int actives = data.Societes.Count(x => !x.Cloturee);
            // With 5 companies of which 2 are closed, the badge reads "3 sociétés · 2 archivées";
            // with no closed company the second part is omitted.
            int archivees = data.Societes.Count - actives;
            badgeNombre.Text = actives + (actives > 1 ? " sociétés" : " société") + (archivees > 0 ? $" · {archivees} archivée{(archivees > 1 ? "s" : "")}" : "");
            // Hidden when nothing is archived, but kept visible while ticked so the user can still
            // untick it.
            chkArch.Visible = archivees > 0 || _voirArchives;
            placeBadge();

            // Computed once per refresh and shared by all cards rather than recalculated per
            // company.
            List<Echeance> ech = Echeances.Calculer(data, DateTime.Today);

            flow.SuspendLayout();
            // The old cards are released: disposing removes them from the panel.
            foreach (WF.Control c in flow.Controls.Cast<WF.Control>().ToList()) c.Dispose();
            flow.Controls.Clear();
            foreach (Contribuable s in data.Societes.Where(x => _voirArchives || !x.Cloturee))
            {
                // For example, 1 draft plus 2 near or late deadlines, one of which already has a
                // declaration for its code and period, gives 2 pending.
                int attente = data.Declarations.Count(d => d.SocieteId == s.Id && d.Statut == "Brouillon")
                              + ech.Count(e => e.Societe.Id == s.Id && (e.Etat == "Proche" || e.Etat == "En retard")
                                               && !data.Declarations.Any(d => d.SocieteId == s.Id && d.Code == e.Code && d.Periode == e.Periode));
                flow.Controls.Add(Carte(s, attente));
            }
            // The add card is always last, even when no company is shown.
            flow.Controls.Add(CarteAjouter());
            flow.ResumeLayout();
            Ajuster(flow);
        }

        private CardPanel Carte(Contribuable s, int attente)
        {
            CardPanel c = new CardPanel { Height = 152, Margin = new WF.Padding(0, 0, 0, 12) };

            (Color bg, Color fg) = Theme.CouleursRegime(s.Regime);
            c.Controls.Add(new WF.Label
            {
                Text = Theme.Icone(s.Regime), Font = new Font("Segoe UI Emoji", 14f),
                BackColor = bg, ForeColor = fg, TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(44, 44), Location = new Point(16, 16)
            });
            // A blank name falls back to a placeholder, and a closed company's name is greyed.
            c.Controls.Add(new WF.Label
            {
                Text = string.IsNullOrWhiteSpace(s.Nom) ? "(sans nom)" : s.Nom,
                Font = Theme.F(12f, FontStyle.Bold), ForeColor = s.Cloturee ? Theme.Muted : Theme.Text,
                AutoSize = true, Location = new Point(72, 16)
            });
            c.Controls.Add(new WF.Label
            {
                Text = "NIF : " + s.NIF, ForeColor = Theme.Muted, Font = Theme.F(9f),
                AutoSize = true, Location = new Point(72, 42)
            });

            // Icônes de contact : e-mail puis WhatsApp.
            int x = 72;
            // Each icon advances x by 26 px (a 20 px icon plus a gap), so WhatsApp sits at 72
            // without an e-mail and at 98 with one.
            if (!string.IsNullOrWhiteSpace(s.Email))
            {
                // The lambda reads the address when the icon asks for it, not when the card is
                // built.
                c.Controls.Add(new IconeContact(false, () => s.Email, 20) { Location = new Point(x, 57) });
                x += 26;
            }
            if (!string.IsNullOrWhiteSpace(s.WhatsApp))
            {
                c.Controls.Add(new IconeContact(true, () => s.WhatsApp, 20) { Location = new Point(x, 57) });
                x += 26;
            }

            Badge regime = new Badge(Theme.Etiquette(s.Regime), bg, fg);
            c.Controls.Add(regime);
            Droite(c, regime, 18, 16);

            // Sociétés clôturées : badge d'archivage à côté du régime.
            if (s.Cloturee)
            {
                Badge arch = new Badge("ARCHIVÉE", Color.FromArgb(226, 232, 240), Theme.Muted);
                c.Controls.Add(arch);
                // The offset adds the regime badge's width plus 8 px, so the archive badge sits
                // beside it without overlapping.
                Droite(c, arch, 18, 16 + regime.PreferredSize.Width + 8);
            }

            WF.Panel sep = new WF.Panel
            {
                BackColor = Theme.Border, Height = 1, Location = new Point(16, 78)
            };
            c.Controls.Add(sep);
            // Keeps the separator inside 16 px margins on each side, never narrower than 10 px;
            // 400 is only the width used until the first resize.
            c.Resize += delegate { sep.Width = Math.Max(10, c.Width - 32); };
            sep.Width = 400;

            c.Controls.Add(new WF.Label
            {
                Text = $"Wilaya : {s.Wilaya} · Exercice : {DateTime.Today.Year}",
                ForeColor = Theme.Muted, Font = Theme.F(8.5f), AutoSize = true, Location = new Point(16, 90)
            });
            // A closed company shows its closing date as dd/MM/yyyy when known; otherwise 0
            // pending gives "Dossier à jour" and 3 gives "3 déclarations en attente".
            c.Controls.Add(new WF.Label
            {
                Text = s.Cloturee
                    ? "Société clôturée" + (s.DateCloture.HasValue ? " le " + s.DateCloture.Value.ToString("dd/MM/yyyy") : "")
                      + " · archivée"
                    : (attente <= 0 ? "Dossier à jour" : $"{attente} déclaration{(attente > 1 ? "s" : "")} en attente"),
                ForeColor = Theme.Text, Font = Theme.F(8.5f), AutoSize = true, Location = new Point(16, 118)
            });

            Lien ouvrir = new Lien("Ouvrir le dossier →");
            ouvrir.Click += delegate { App.OuvrirDossier(s); };
            c.Controls.Add(ouvrir);
            Droite(c, ouvrir, 116, 16);
            Lien modifier = new Lien("Modifier");
            modifier.ForeColor = Theme.Muted;
            modifier.Click += delegate { App.ModifierSociete(s); };
            c.Controls.Add(modifier);
            // Each link's offset adds the widths of the links already placed plus 18 px gaps, so
            // the three links line up without overlapping.
            Droite(c, modifier, 116, 16 + ouvrir.PreferredSize.Width + 18);

            // Bascule clôture / réactivation.
            Lien bascule = new Lien(s.Cloturee ? "Réactiver" : "Clôturer / archiver");
            bascule.ForeColor = Theme.Muted;
            // The link text reflects the state when the card was built.
            bascule.Click += delegate { App.BasculerCloture(s); };
            c.Controls.Add(bascule);
            Droite(c, bascule, 116, 16 + ouvrir.PreferredSize.Width + 18 + modifier.PreferredSize.Width + 18);
            return c;
        }

        private CarteAjout CarteAjouter()
        {
            CarteAjout c = new CarteAjout { Height = 118, Margin = new WF.Padding(0, 0, 0, 12) };
            WF.Label plus = new WF.Label
            {
                Text = "⊕", Font = Theme.F(18f), ForeColor = Theme.Blue, AutoSize = true,
                BackColor = Color.Transparent
            };
            WF.Label titre = new WF.Label
            {
                Text = "Ajouter une société", Font = Theme.F(11f, FontStyle.Bold), AutoSize = true,
                BackColor = Color.Transparent
            };
            WF.Label sousTitre = new WF.Label
            {
                Text = "Créer un nouveau dossier fiscal", ForeColor = Theme.Muted, Font = Theme.F(8.5f),
                AutoSize = true, BackColor = Color.Transparent
            };
            c.Controls.Add(plus);
            c.Controls.Add(titre);
            c.Controls.Add(sousTitre);
            // The three labels are centred horizontally at fixed heights of 12, 52 and 78 px.
            Centrer(c, plus, 12);
            Centrer(c, titre, 52);
            Centrer(c, sousTitre, 78);

            // The labels cover part of the card and receive their own clicks, so each one is wired
            // to the same action as the card itself.
            WF.Control[] clickables = { c, plus, titre, sousTitre };
            foreach (WF.Control k in clickables)
            {
                k.Cursor = WF.Cursors.Hand;
                k.Click += delegate { App.AjouterSociete(); };
            }
            return c;
        }
    }
}
