using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DeclarationDGI;

/// <summary>Valeurs de contact, validées + génération des liens.</summary>
public static class Contact
{
    /// <summary>E-mail valide ? (vide = accepté : le champ n'est pas obligatoire).</summary>
    public static bool EmailValide(string? s)
    {
        // An empty value is accepted because the field is optional.
        if (string.IsNullOrWhiteSpace(s)) return true;
        try
        {
            var a = new System.Net.Mail.MailAddress(s.Trim());
            // MailAddress also accepts forms with a display name. Requiring Address to equal the
            // input rejects them, and the dot test rejects "a@b".
            return string.Equals(a.Address, s.Trim(), StringComparison.OrdinalIgnoreCase) && s.Contains('.');
        }
        catch { return false; }
    }

    /// <summary>Lien « mailto: » pour ouvrir le client de messagerie du poste.</summary>
    public static string UrlEmail(string? s) => (s ?? "").Trim() is { Length: > 0 } t ? "mailto:" + t : "";

    /// <summary>
    /// Chiffres d'un n° WhatsApp sous forme internationale, sans « + » (indicatif Algérie par défaut :
    /// 06 5x… → 213 6 5x… ; 00 213… ; +213… → 213…).
    /// </summary>
    public static string ChiffresWhatsApp(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        bool plus = s!.TrimStart().StartsWith("+");
        var d = Regex.Replace(s, @"\D", "");
        if (d.Length == 0) return "";
        if (plus) return d;                                  // déjà international
        // This check must come before the "0" rule, otherwise "00…" would become "2130…".
        if (d.StartsWith("00")) return d[2..];               // 00 + indicatif → sans les zéros
        // For example, "06 51 23 45 67" becomes "213651234567".
        if (d.StartsWith("0")) return "213" + d[1..];        // national Algérie
        if (d.StartsWith("213")) return d;                   // indicatif déjà là, sans +
        // This comes after the "213" check. For example, "551234567" becomes "213551234567".
        if (d.Length == 9) return "213" + d;                 // numéro Algérie saisi sans le 0
        return d;                                            // sinon tel quel (autre pays sans +)
    }

    /// <summary>Lien wa.me (ouvre WhatsApp Web/appli avec une conversation vide).</summary>
    public static string UrlWhatsApp(string? s) => ChiffresWhatsApp(s) is { Length: >= 8 } d ? "https://wa.me/" + d : "";
}

/// <summary>
/// Icône de contact : disque coloré + symbole blanc dessiné en vectoriel (rendu propre à toute
/// échelle, aucune police d'icônes). Survol → e-mail / n° affiché en infobulle, clic → ouverture de la
/// messagerie ou conversation WhatsApp. Le n° est relu à chaque clic (valeur à jour des contrôles de l'écran).
/// </summary>
public class IconeContact : Control
{
    readonly bool _whatsapp;
    readonly Func<string?> _valeur;
    readonly string? _libelle;
    readonly int _taille;
    readonly ToolTip _info = new();
    /// <summary>
    /// A single font is shared by every instance, so measuring and drawing use the same metrics.
    /// </summary>
    static readonly Font PoliceLibelle = new("Segoe UI", 9.5f);

    /// <summary>Sans libellé : disque seul carré (le texte éventuel dans le champ fait foi). Avec un libellé
    /// (« E-mail », « WhatsApp »…) : pastille blanche arrondie — bouton-onglet de contact.</summary>
    public IconeContact(bool whatsapp, Func<string?> valeur, int taille = 28, string? libelle = null)
    {
        _whatsapp = whatsapp; _valeur = valeur; _libelle = libelle; _taille = taille;
        if (string.IsNullOrEmpty(libelle))
        {
            Size = new Size(taille, taille);
        }
        else
        {
            // NoPadding matches the flags used in DrawText, so the measured width fits the drawn
            // text.
            int lw = TextRenderer.MeasureText(libelle, PoliceLibelle, new Size(int.MaxValue, int.MaxValue),
                                              TextFormatFlags.NoPadding).Width;
            // For example, a size of 28 with a 60 px label gives a control of 114 × 34.
            Size = new Size(taille + 12 + lw + 14, taille + 6);      // icône + espace + texte + marges
        }
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        // The tooltip is rebuilt on each hover, so it always shows the current field value.
        MouseEnter += (_, _) => _info.SetToolTip(this, (_whatsapp ? "WhatsApp : " : "E-mail : ") + (_valeur() ?? "").Trim());
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // The value is read at click time, so recent edits in the field are used.
        var v = _valeur() ?? "";
        var url = _whatsapp ? Contact.UrlWhatsApp(v) : Contact.UrlEmail(v);
        // An empty link does nothing, for example with a blank e-mail or a number of fewer than 8
        // digits.
        if (url.Length > 0) MainForm.Ouvrir(url);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _info.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (string.IsNullOrEmpty(_libelle))
        {
            // Without a label the control is square, and the icon scales to its full width.
            DessinerIcone(g, 0, 0, Width);
            return;
        }

        // Pastille blanche arrondie (bordure claire) + icône + libellé
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // Using the height as the arc diameter makes both ends half circles, giving the pill
        // shape.
        int h = Height - 1;
        using (var chemin = new GraphicsPath())
        {
            chemin.AddArc(r.X, r.Y, h, h, 90f, 180f);
            chemin.AddArc(r.Right - h, r.Y, h, h, 270f, 180f);
            chemin.CloseFigure();
            using var fond = new SolidBrush(Color.FromArgb(246, 248, 252));
            using var trait = new Pen(Color.FromArgb(220, 226, 236));
            g.FillPath(fond, chemin);
            g.DrawPath(trait, chemin);
        }
        // The 3 px offset centres the icon in the height, which is taille plus 6.
        DessinerIcone(g, 3, 3, _taille);
        TextRenderer.DrawText(g, _libelle, PoliceLibelle,
                              new Rectangle(_taille + 12, 0, Width - _taille - 14, Height),
                              Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    void DessinerIcone(Graphics g, int x, int y, int taille)
    {
        // Saving the state keeps the translate and scale from affecting the label drawn
        // afterwards.
        var etat = g.Save();
        g.TranslateTransform(x, y);
        // All coordinates below are in a 28×28 grid. A size of 56 gives a scale of 2.
        g.ScaleTransform(taille / 28f, taille / 28f);      // dessin dans le repère 28×28
        if (!_whatsapp)
        {
            // E-mail : disque bleu + enveloppe blanche (contour + rabat V)
            using (var disque = new SolidBrush(Color.FromArgb(37, 99, 235))) g.FillEllipse(disque, 0, 0, 28, 28);
            using var trait = new Pen(Color.White, 1.7f) { LineJoin = LineJoin.Round };
            g.DrawRectangle(trait, 6.5f, 9f, 15, 10);
            g.DrawLines(trait, new[] { new PointF(6.5f, 9f), new PointF(14f, 15.2f), new PointF(21.5f, 9f) });
        }
        else
        {
            // WhatsApp : disque vert + bulle blanche avec queue + combiné téléphone
            using (var disque = new SolidBrush(Color.FromArgb(37, 211, 102))) g.FillEllipse(disque, 0, 0, 28, 28);
            using var blanc = new Pen(Color.White, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(blanc, 6f, 6f, 16f, 16f, 150f, 330f);                      // bulle (presque cercle)
            g.DrawLines(blanc, new[] { new PointF(10f, 20.9f), new PointF(5f, 23.5f), new PointF(7.1f, 18f) }); // queue
            using var tel = new Pen(Color.White, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(tel, 10.8f, 10.8f, 7f, 7f, 100f, 100f);                    // combiné (arc ouvert)
        }
        g.Restore(etat);
    }
}
