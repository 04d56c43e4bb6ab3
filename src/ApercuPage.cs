/*
 * Draws a page image scaled by Zoom and overlays rectangles for the fields of the current page,
 * which the user can select and move with the mouse or the arrow keys. Field positions and offsets
 * are in points, and Echelle converts them to pixels. Each rectangle is placed at its base
 * position plus the page-wide offset and its own offset from Dec. Drags and key presses write only
 * per-field entries in Dec, clamped to ±200 pt, then raise Modifie. A mouse press copies the
 * starting offsets, so each mouse move applies the total pointer travel from that copy instead of
 * adding small steps together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace DeclarationDGI;

public class ChampApercu
{
    public int Page;
    public RectangleF Base;                 // BD (pt, origine haut-gauche de la page)
    public Alignement Align;
    public string Cle = "";
    public string Texte = "";
    /// <summary>
    /// Font size in points; OnPaint caps it at the field height minus 1 with a floor of 5, then
    /// shrinks it until the text fits.
    /// </summary>
    public double Taille = 10;
}

/// <summary>
/// Aperçu interactif : page rendue (images hors-ligne) + rectangles BD déplaçables à la souris.
/// Les décalages sont en pt — mêmes unités que <c>Parametres.DecalagesPdf</c>.
/// </summary>
public class ApercuPage : Control
{
    /// <summary>
    /// Reference width for the scale: Echelle divides the image width in pixels by this width in
    /// points.
    /// </summary>
    private const double LargeurPagePt = 595.32; // A4, BD

    public Image? Fond;
    public int Page;
    public double Zoom = 1.0;
    public List<ChampApercu> Champs = new();
    /// <summary>Décalages affichés, clés = "@G12_NOM" (champ) ou "*P1" (page) → [dx,dy].</summary>
    public Dictionary<string, double[]> Dec = new();
    /// <summary>
    /// Holds Cle values, which are also the keys written into Dec when the fields are moved.
    /// </summary>
    public HashSet<string> Selection = new();
    public event Action? Modifie;
    public event Action? SelectionChangee;
    /// <summary>Pas des flèches pt (accessibilité clavier, WCAG 2.2 SC 2.5.7).</summary>
    public double Pas = 0.5;
    public bool MontantsAGauche = true;

    /// <summary>
    /// True from a left press on a field until the button is released; OnMouseMove only moves
    /// fields while it is set.
    /// </summary>
    private bool _glisse;
    private Point _depart;
    /// <summary>
    /// Offsets of the selected fields at the moment of the press; every drag step is computed from
    /// these, not from the current Dec values.
    /// </summary>
    private Dictionary<string, double[]> _initiaux = new();

    public ApercuPage()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        BackColor = Color.White;
        Reajuster();
    }

    /// <summary>
    /// Pixels per point; with no image, 910 px is assumed, so at Zoom 1 one point is about 1.53 px.
    /// </summary>
    private double Echelle => (Fond?.Width ?? 910) / LargeurPagePt * Zoom;

    /// <summary>
    /// Size does not follow Fond or Zoom on its own, so call this after changing either; without an
    /// image, 910×1286 px times Zoom is used.
    /// </summary>
    public void Reajuster()
    {
        int w = (int)Math.Round((Fond?.Width ?? 910) * Zoom);
        int h = (int)Math.Round((Fond?.Height ?? 1286) * Zoom);
        Size = new Size(w, h);
        Invalidate();
    }

    /// <summary>
    /// Page offsets use a 1-based key, "*P{Page + 1}". Example: page offset (2, 0) plus field
    /// offset (1, -3) gives (3, -3).
    /// </summary>
    private (double dx, double dy) DecalageDe(string cle)
    {
        double dx = 0, dy = 0;
        if (Dec.TryGetValue($"*P{Page + 1}", out var p)) { dx += p[0]; dy += p[1]; }
        if (Dec.TryGetValue(cle, out var d)) { dx += d[0]; dy += d[1]; }
        return (dx, dy);
    }

    /// <summary>
    /// Offsets move only the origin; width and height are simply scaled.
    /// </summary>
    private RectangleF RectEcran(ChampApercu c)
    {
        var (dx, dy) = DecalageDe(c.Cle);
        double e = Echelle;
        return new RectangleF((float)((c.Base.X + dx) * e), (float)((c.Base.Y + dy) * e),
            (float)(c.Base.Width * e), (float)(c.Base.Height * e));
    }

    private ChampApercu? Toucher(Point p)
    {
        // The inflate below gives a 3 px tolerance around thin rectangles.
        for (int i = Champs.Count - 1; i >= 0; i--)   // dernier dessiné = au-dessus
        {
            var c = Champs[i];
            if (c.Page != Page) continue;
            var r = RectEcran(c);
            r.Inflate(3, 3);
            if (r.Contains(p)) return c;
        }
        return null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        if (Fond != null)
            g.DrawImage(Fond, 0, 0, Width, Height);
        else
        {
            g.Clear(Color.White);
            TextRenderer.DrawText(g, Loc.T("Aperçu de la page indisponible (les champs restent déplaçables)."),
                Font, new Point(12, 12), Color.Gray);
        }
        double echelle = Echelle;
        foreach (var c in Champs)
        {
            if (c.Page != Page) continue;
            var r = RectEcran(c);
            bool sel = Selection.Contains(c.Cle);
            using (var fill = new SolidBrush(sel ? Color.FromArgb(80, 255, 140, 0) : Color.FromArgb(45, 37, 99, 235)))
                g.FillRectangle(fill, r);
            using (var pen = new Pen(sel ? Color.FromArgb(234, 88, 12) : Color.FromArgb(37, 99, 235), sel ? 2 : 1))
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            // texte borné à la zone, coupé à 1 px : ré-ancre dans l'écart comme le rendu PDF
            float size = (float)(Math.Max(5, Math.Min(c.Taille, c.Base.Height - 1)) * echelle);
            const float pad = 2f;
            float maxW = (float)(r.Width - 2 * pad * echelle);
            // Shrinks by 0.5 pt steps until the measured width fits inside the padding on both
            // sides, stopping at 5 pt. Text that is still too wide is cut off by the clip below.
            while (size > 5 * echelle)
            {
                using var f = new Font("Arial", size, FontStyle.Regular, GraphicsUnit.Pixel);
                if (g.MeasureString(c.Texte, f).Width <= maxW) break;
                size -= (float)(0.5 * echelle);
            }
            using var font = new Font("Arial", size, FontStyle.Regular, GraphicsUnit.Pixel);
            // With MontantsAGauche set, right-aligned fields are shown left-aligned.
            var align = c.Align == Alignement.Droite && MontantsAGauche ? Alignement.Gauche : c.Align;
            var fmt = new StringFormat(StringFormatFlags.NoWrap)
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.None,
            };
            var rc = r;
            switch (align)
            {
                case Alignement.Droite:
                    fmt.Alignment = StringAlignment.Far;
                    rc.Width -= (float)(pad * echelle);
                    break;
                case Alignement.Centre:
                    fmt.Alignment = StringAlignment.Center;
                    break;
                default:
                    fmt.Alignment = StringAlignment.Near;
                    rc.X += (float)(pad * echelle);
                    rc.Width -= (float)(pad * echelle);
                    break;
            }
            // The previous clip is restored after each field, so the intersection does not carry
            // over to the next field.
            using var clipPrecedent = g.Clip;
            g.SetClip(r, CombineMode.Intersect);   // le texte ré-ancré ne peut pas fuir de l'écart
            g.DrawString(c.Texte, font, Brushes.Black, rc, fmt);
            g.Clip = clipPrecedent;
            fmt.Dispose();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        var c = Toucher(e.Location);
        if (c == null)
        {
            // A click on empty space clears the selection, except when Ctrl is held.
            if (ModifierKeys != Keys.Control && Selection.Count > 0)
            { Selection.Clear(); Invalidate(); SelectionChangee?.Invoke(); }
            return;
        }
        // Ctrl toggles the field. A plain click on a field already selected keeps the whole group,
        // so it is dragged together.
        if (ModifierKeys == Keys.Control)
        {
            if (!Selection.Remove(c.Cle)) Selection.Add(c.Cle);
        }
        else if (!Selection.Contains(c.Cle))
        {
            Selection = new HashSet<string> { c.Cle };
        }
        // Copies each array so that later writes into Dec do not change the starting values of the
        // drag.
        _initiaux = Selection.ToDictionary(k => k, k => Dec.TryGetValue(k, out var o) ? new[] { o[0], o[1] } : new[] { 0.0, 0.0 });
        _depart = e.Location;
        _glisse = true;
        Capture = true;
        Invalidate();
        SelectionChangee?.Invoke();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // When no drag is active, the cursor only shows whether a field is under the pointer.
        if (!_glisse) { Cursor = Toucher(e.Location) != null ? Cursors.SizeAll : Cursors.Default; return; }
        double echelle = Echelle;
        // Pointer travel is converted from pixels to points: 15 px at a scale of 1.5 moves the
        // fields 10 pt. The result is rounded to 0.1 pt.
        double dxSouris = (e.X - _depart.X) / echelle;
        double dySouris = (e.Y - _depart.Y) / echelle;
        foreach (var kv in _initiaux)
        {
            if (!Dec.TryGetValue(kv.Key, out var d)) Dec[kv.Key] = d = new[] { 0.0, 0.0 };
            d[0] = Limiter(Math.Round(kv.Value[0] + dxSouris, 1));
            d[1] = Limiter(Math.Round(kv.Value[1] + dySouris, 1));
        }
        Invalidate();
        Modifie?.Invoke();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // No event is raised here; Modifie has already fired on every move.
        _glisse = false;
        Capture = false;
    }

    /// <summary>Clamp ±200 pt : hors limite, le rectangle tombe en dehors de la page.</summary>
    private static double Limiter(double v) => Math.Max(-200, Math.Min(200, v));

    /// <summary>Sans ça, les WinForms ne livrent pas les flèches/Suppr au contrôle.</summary>
    protected override bool IsInputKey(Keys keyData)
    {
        var k = keyData & Keys.KeyCode;
        if (k is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Delete) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Selection.Count == 0) return;
        // Ctrl+flèche = fin (0,1 pt) pour le réglage au pixel.
        double pas = e.Control ? 0.1 : (e.Shift ? Pas * 4 : Pas);
        double dx = 0, dy = 0;
        switch (e.KeyCode)
        {
            case Keys.Left: dx = -pas; break;
            case Keys.Right: dx = pas; break;
            case Keys.Up: dy = -pas; break;
            case Keys.Down: dy = pas; break;
            case Keys.Delete:
                // Removing a field's entry leaves only the page offset for that field; Modifie
                // still reports the change.
                foreach (var k in Selection) Dec.Remove(k);
                Invalidate(); Modifie?.Invoke(); e.Handled = true; return;
            default: return;
        }
        Deplacer(dx, dy);
        e.Handled = true;
    }

    /// <summary>
    /// Moves every selected field from its current offset and rounds to 0.01 pt. If the selection
    /// is empty, it still repaints and raises Modifie.
    /// </summary>
    public void Deplacer(double dx, double dy)
    {
        foreach (var k in Selection)
        {
            if (!Dec.TryGetValue(k, out var d)) Dec[k] = d = new[] { 0.0, 0.0 };
            d[0] = Limiter(Math.Round(d[0] + dx, 2));
            d[1] = Limiter(Math.Round(d[1] + dy, 2));
        }
        Invalidate();
        Modifie?.Invoke();
    }
}
