using System.Windows.Forms;
using System.Linq;

namespace DeclarationDGI;

/// <summary>Notification affichée dans la cloche : une alerte que l'application remarque d'elle-même.</summary>
public record Notif(string Titre, string Detail, int Gravite, string Page)
{
    /// <summary>Couleur du point devant la notif : 0 information (bleu), 1 à payer (orange), 2 urgent/erreur (rouge).</summary>
    public Color Couleur => Gravite switch { >= 2 => Theme.Red, 1 => Theme.Orange, _ => Theme.Blue };
}

public static class Notifications
{
    /// <summary>Vérifie ce qui mérite l'attention. Ne fait aucune action automatique : juste des signaux cliquables.</summary>
    public static List<Notif> Calculer(DonneesApp data, DateTime aujourdhui)
    {
        var l = new List<Notif>();

        var echeances = Echeances.Calculer(data, aujourdhui);

        // Overdue items are listed first, oldest date first, so the most urgent lead the list.
        foreach (var e in echeances.Where(x => x.Etat == "En retard").OrderBy(x => x.Date))
        {
            // Days past due, counted on dates only: due 10/03 and today 13/03 gives 3.
            int j = (aujourdhui.Date - e.Date.Date).Days;
            l.Add(new Notif("En retard : " + e.Libelle, $"{e.Societe.Nom} · échéance du {e.Date:dd/MM/yyyy} dépassée de {j} j", 2, "Échéances"));
        }
        foreach (var e in echeances.Where(x => x.Etat == "Proche").OrderBy(x => x.Date))
        {
            int j = (e.Date.Date - aujourdhui.Date).Days;
            // j is 0 when the deadline is today, so that case reads "aujourd'hui" instead of "dans
            // 0 j".
            l.Add(new Notif("Échéance proche : " + e.Libelle, $"{e.Societe.Nom} · {e.Date:dd/MM/yyyy} ({(j == 0 ? "aujourd'hui" : $"dans {j} j")})", 1, "Échéances"));
        }

        // Déclarations à payer (déposées mais pas encore soldées, toutes tranches cumulées)
        var apayer = data.Declarations.Where(d => d.Statut == "Déposée" && Tranches.Reste(data, d) > 0).ToList();
        // Only filed declarations with a positive remainder count; the total recomputes each
        // remainder across all tranches.
        if (apayer.Count > 0)
            l.Add(new Notif($"{apayer.Count} paiement(s) à effectuer", $"Reste à payer : {apayer.Sum(d => Tranches.Reste(data, d)):N2} DA", 1, "Paiements"));

        // Brouillons restés à terminer
        int brouillons = data.Declarations.Count(d => d.Statut == "Brouillon");
        if (brouillons > 0)
            l.Add(new Notif($"{brouillons} déclaration(s) en brouillon", "À terminer puis à déposer", 0, "Déclarations"));

        // Sauvegarde : uniquement si l'utilisateur a le droit de sauvegarder lui-même
        if (Droits.SauvegarderManuel)
        {
            // Null when no backup exists, which raises the notice with its own wording.
            var derniere = DataStore.ListeSauvegardes().FirstOrDefault()?.LastWriteTime;
            // Strictly more than 7 days: a backup exactly 7 days before aujourdhui raises nothing.
            // Without the settings right the page is null, so the notice opens nothing.
            if (derniere == null || (aujourdhui - derniere.Value).TotalDays > 7)
                l.Add(new Notif("Aucune sauvegarde récente", derniere == null ? "Aucune sauvegarde n'existe encore (Fichier → Sauvegarder maintenant)" : $"Dernière sauvegarde : {derniere:dd/MM/yyyy}", 0, Droits.Parametres ? "Paramètres" : null));
        }

        return l;
    }
}

#region Cloche de notifications

/// <summary>Cloche dans la barre : point rouge avec le nombre de choses qui attendent qu'on s'en occupe.</summary>
public class Cloche : System.Windows.Forms.Label
{
    private int _nombre;
    /// <summary>
    /// Setting the count repaints the control so the badge updates at once.
    /// </summary>
    public int Nombre { get => _nombre; set { _nombre = value; Invalidate(); } }
    public Cloche()
    {
        Text = "🔔";
        ForeColor = Color.White;
        Font = Theme.F(12);
        AutoSize = true;
        Cursor = Cursors.Hand;
        Padding = new Padding(0, 6, 12, 0);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Zero or negative shows the plain bell with no badge.
        if (_nombre <= 0) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The 18-pixel badge sits in the top-right corner, over the bell glyph.
        var r = new Rectangle(Width - 19, 0, 18, 18);
        using (var b = new SolidBrush(Theme.Red)) e.Graphics.FillEllipse(b, r);
        using var p = new Pen(Theme.Navy, 1.5f); e.Graphics.DrawEllipse(p, r);
        using var f = Theme.F(7.5f, FontStyle.Bold);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // Counts above 9 show "9+" so the text fits the circle.
        e.Graphics.DrawString(_nombre > 9 ? "9+" : _nombre.ToString(), f, Brushes.White, r, sf);
    }
}
#endregion
