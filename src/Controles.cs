/*
 * Reusable WinForms controls and small factory helpers that share the colours and fonts of Theme.
 * They include a rounded flat button with hover colours, a text badge, bordered white panels, a
 * dashed add-card, a link-styled label and a frame that hosts a borderless input.
 */
using System.Drawing.Drawing2D;

namespace DeclarationDGI;

/// <summary>Bouton plat aux coins arrondis ; <c>plein</c> donne le style principal.</summary>
public class BoutonRond : Button
{
    private readonly bool _plein;

    public BoutonRond(string texte, bool plein = false)
    {
        _plein = plein;
        Text = texte;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = plein ? 0 : 1;
        FlatAppearance.BorderColor = Theme.Border;
        BackColor = plein ? Theme.Blue : Color.White;
        ForeColor = plein ? Color.White : Theme.Text;
        Font = Theme.F(9.5f, plein ? FontStyle.Bold : FontStyle.Regular);
        Height = 38;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        Resize += (_, _) => Arrondir();
    }

    /// <summary>
    /// Clips the button to a rounded rectangle made of four 90° arcs, each fitting a 16 px square
    /// (8 px radius), one per corner, joined when the figure is closed. Below 12 px in either
    /// direction the region is left unchanged. It runs again on every Resize because the arcs
    /// depend on the current size.
    /// </summary>
    private void Arrondir()
    {
        if (Width < 12 || Height < 12) return;
        // Rounded corners of 8 px.
        using var p = new GraphicsPath();
        const int d = 16;
        p.AddArc(0, 0, d, d, 180, 90);
        p.AddArc(Width - d, 0, d, d, 270, 90);
        p.AddArc(Width - d, Height - d, d, d, 0, 90);
        p.AddArc(0, Height - d, d, d, 90, 90);
        p.CloseFigure();
        Region = new Region(p);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // Hover shades are a darker blue for the filled style and a light grey for the outline
        // style; OnMouseLeave restores the colours set in the constructor.
        BackColor = _plein ? Color.FromArgb(29, 78, 216) : Color.FromArgb(241, 245, 249);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        BackColor = _plein ? Theme.Blue : Color.White;
    }
}

/// <summary>Pastille de texte (fond, couleur du texte).</summary>
public class Badge : Label
{
    public Badge(string texte, Color fond, Color couleur)
    {
        Text = texte;
        BackColor = fond;
        ForeColor = couleur;
        Font = Theme.F(8, FontStyle.Bold);
        AutoSize = true;
        Padding = new Padding(8, 3, 8, 3);
    }
}

/// <summary>Panneau blanc bordé d'un trait de 1 px.</summary>
public class CardPanel : Panel
{
    public Color Bordure { get; set; } = Theme.Border;

    public CardPanel()
    {
        BackColor = Color.White;
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var p = new Pen(Bordure);
        // The rectangle stops at Width - 1 and Height - 1 because a 1 px pen rectangle covers one
        // pixel past its width and height, which would fall outside the panel.
        e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Repaints the whole panel so the border follows the new edges instead of leaving the old
        // lines behind.
        Invalidate();
    }
}

/// <summary>Carte « Ajouter une société » au cadre pointillé.</summary>
public class CarteAjout : CardPanel
{
    public CarteAjout() => BackColor = Color.FromArgb(248, 250, 252);

    protected override void OnPaint(PaintEventArgs e)
    {
        // base.OnPaint is not called, so only the dashed outline is drawn, not the solid CardPanel
        // border. The 1 px inset and the Width - 3 and Height - 3 sizes keep the 1.5 px pen inside
        // the panel.
        using var p = new Pen(Theme.Blue, 1.5f) { DashStyle = DashStyle.Dash };
        e.Graphics.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
    }
}

/// <summary>Libellé cliquable à l'allure d'un lien.</summary>
public class Lien : Label
{
    public Lien(string texte)
    {
        Text = texte;
        ForeColor = Theme.Blue;
        AutoSize = true;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
        Font = Theme.F(9.5f, FontStyle.Bold);
    }
}

/// <summary>Cadre bordé qui accueille une zone de texte ou une liste.</summary>
public class CadreChamp : CardPanel
{
    public CadreChamp(Control c)
    {
        Padding = new Padding(8, 6, 8, 4);
        // The extra 12 px covers the 6 and 4 px vertical padding plus one pixel of border at the
        // top and bottom. A text box loses its own border because the frame draws one.
        Height = c.PreferredSize.Height + 12;
        if (c is TextBox t) t.BorderStyle = BorderStyle.None;
        c.Dock = DockStyle.Fill;
        Controls.Add(c);
    }
}

/// <summary>Champs et libellés placés aux coordonnées des petites fenêtres.</summary>
public static class UiAide
{
    public static TextBox Champ(int x, int y, int largeur, bool pass = false) => new()
    {
        Location = new Point(x, y), Width = largeur, Font = Theme.F(11), UseSystemPasswordChar = pass
    };

    public static Label Etiq(string texte, int x, int y) => new()
    {
        Text = texte, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.Muted, Font = Theme.F(9)
    };
}
