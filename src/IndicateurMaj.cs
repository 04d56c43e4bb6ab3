/*
 * A pill-shaped, clickable badge that shows the update state next to a short label. Setting Etat
 * only repaints, while setting Libelle translates the text through Loc.T, resizes the control to
 * fit it and repaints. OnPaint draws a tinted pill, a round icon whose glyph and colours depend on
 * the state, then the label in white. Hovering strengthens the tint. The tooltip and the font
 * belong to the control and are released in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Font = System.Drawing.Font;
using Pen = System.Drawing.Pen;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace DeclarationDGI;

/// <summary>
/// Icône de mise à jour : couleur = état, vert "à jour",
/// rouge "mise à jour disponible", bleu "vérification", gris hors ligne.
/// </summary>
public enum EtatMaj { HorsLigne, EnCours, AJour, Disponible }

public class IndicateurMaj : Control
{
    private EtatMaj _etat;
    /// <summary>
    /// Only a repaint is needed because the state changes colour and glyph but never the size.
    /// </summary>
    public EtatMaj Etat { get => _etat; set { _etat = value; Invalidate(); } }

    private string _libelle = "Hors ligne";
    private bool _survol;

    private readonly ToolTip _info = new() { InitialDelay = 300, AutoPopDelay = 15000 };
    /// <summary>
    /// Created once per control and disposed in Dispose.
    /// </summary>
    private readonly Font _police = Theme.F(9f, System.Drawing.FontStyle.Bold);

    public IndicateurMaj()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = false;
        // Sizes the control to the default label before any Libelle is set.
        AjusterTaille();
    }

    public string Libelle
    {
        get => _libelle;
        // A null value becomes an empty string before translation, and the size is recomputed
        // before the repaint so the new text is not clipped.
        set { _libelle = Loc.T(value ?? ""); AjusterTaille(); Invalidate(); }
    }

    public string Infobulle { set => _info.SetToolTip(this, Loc.T(value)); }

    /// <summary>
    /// Horizontal layout in pixels is left margin, icon, gap, text, then right margin, all at a
    /// fixed height.
    /// </summary>
    private const int Hauteur = 32;
    private const int Icone = 20;
    private const int MargeG = 6;
    private const int MargeD = 14;
    private const int Espace = 8;

    private void AjusterTaille()
    {
        // NoPadding matches the flags used in OnPaint, so the measured width is the drawn width.
        // For text 60 px wide, the width is 6 + 20 + 8 + 60 + 14 = 108 and the height 32.
        int larg = TextRenderer.MeasureText(_libelle, _police, new Size(1000, Hauteur),
            TextFormatFlags.NoPadding).Width;
        Size = new Size(MargeG + Icone + Espace + larg + MargeD, Hauteur);
    }

    /// <summary>
    /// HorsLigne falls through to the default grey.
    /// </summary>
    private Color Couleur => _etat switch
    {
        EtatMaj.AJour => Theme.Green,
        EtatMaj.Disponible => Theme.Red,
        EtatMaj.EnCours => Color.FromArgb(59, 130, 246),
        _ => Color.FromArgb(148, 163, 184)
    };

    /// <summary>
    /// Each end is a semicircle whose diameter equals the height. CloseFigure joins the two arcs
    /// with the straight top and bottom edges.
    /// </summary>
    private static GraphicsPath Pilule(RectangleF r)
    {
        var p = new GraphicsPath();
        float d = r.Height;
        p.AddArc(r.X, r.Y, d, d, 90, 180);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        p.CloseFigure();
        return p;
    }

    protected override void OnMouseEnter(EventArgs e) { _survol = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _survol = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        Color couleur = Couleur;
        bool dispo = _etat == EtatMaj.Disponible;
        // The rectangle is inset by half a pixel and shrunk by 2 so the border stroke stays inside
        // the control's bounds.
        using (GraphicsPath p = Pilule(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2)))
        {
            // Disponible is filled almost opaque (alpha 235, or 255 when hovered), while other
            // states get a light tint (45 or 70) plus a border.
            using (var brush = new SolidBrush(Color.FromArgb(dispo ? (_survol ? 255 : 235) : (_survol ? 70 : 45), couleur)))
                g.FillPath(brush, p);
            if (!dispo)
                using (var bord = new Pen(Color.FromArgb(_survol ? 220 : 150, couleur), 1.2f))
                    g.DrawPath(bord, p);
        }
        // The icon disk is centred vertically: with a height of 32 its top sits at 6.
        RectangleF d = new(MargeG, (Height - Icone) / 2f, Icone, Icone);
        using (var bg = new SolidBrush(dispo ? Color.White : couleur))
            g.FillEllipse(bg, d);
        // Colours are inverted for Disponible: a white disk with a coloured glyph, instead of a
        // coloured disk with a white glyph.
        Color marque = dispo ? couleur : Color.White;
        float cx = d.X + Icone / 2f, cy = d.Y + Icone / 2f;
        using var pen = new Pen(marque, 2f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        switch (_etat)
        {
            case EtatMaj.AJour: // coche
                g.DrawLines(pen, new[] { new PointF(cx - 3.8f, cy + 0.2f), new PointF(cx - 1.2f, cy + 3f), new PointF(cx + 4f, cy - 3f) });
                break;
            case EtatMaj.Disponible: // flèche vers le bas (mise à jour disponible)
                g.DrawLine(pen, cx, cy - 4f, cx, cy + 3.5f);
                g.DrawLines(pen, new[] { new PointF(cx - 3.5f, cy), new PointF(cx, cy + 3.8f), new PointF(cx + 3.5f, cy) });
                break;
            case EtatMaj.EnCours: // points de vérification
                // Dots are filled with their own white brush, so the pen set up above is not used
                // here.
                using (var blanc = new SolidBrush(Color.White))
                foreach (float dx in new[] { -4.5f, 0f, 4.5f })
                    g.FillEllipse(blanc, cx + dx - 1.4f, cy - 1.4f, 2.8f, 2.8f);
                break;
            default: // croix (hors ligne)
                g.DrawLine(pen, cx - 3.2f, cy - 3.2f, cx + 3.2f, cy + 3.2f);
                g.DrawLine(pen, cx + 3.2f, cy - 3.2f, cx - 3.2f, cy + 3.2f);
                break;
        }
        // The text starts after the icon and stops 4 px short of the right edge, in white whatever
        // the state.
        var zone = new Rectangle(MargeG + Icone + Espace, 0, Width - (MargeG + Icone + Espace) - 4, Height);
        TextRenderer.DrawText(g, _libelle, _police, zone, Color.White,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _info.Dispose(); _police.Dispose(); }
        base.Dispose(disposing);
    }
}
