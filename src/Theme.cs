/*
 * Shared look of the interface: a fixed palette, a font factory, a grid style and the badges for a
 * regime. Etiquette, CouleursRegime and Icone each name Reel, ReelSimplifie and AutoEntrepreneur,
 * and every other regime falls to the IFU case. TeinteLigne derives its colour from
 * CouleursRegime, so a row's tint follows its badge.
 */
namespace DeclarationDGI;

/// <summary>Couleurs, polices et styles partagés de l'interface.</summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(244, 246, 250);
    public static readonly Color Navy = Color.FromArgb(15, 32, 68);
    public static readonly Color Sidebar = Color.FromArgb(248, 250, 252);
    public static readonly Color Text = Color.FromArgb(30, 41, 59);
    public static readonly Color Muted = Color.FromArgb(100, 116, 139);
    public static readonly Color Border = Color.FromArgb(226, 232, 240);
    public static readonly Color Blue = Color.FromArgb(37, 99, 235);
    public static readonly Color Green = Color.FromArgb(22, 163, 74);
    public static readonly Color Red = Color.FromArgb(220, 38, 38);
    public static readonly Color Orange = Color.FromArgb(234, 88, 12);

    /// <summary>A new font of the interface; the caller owns it.</summary>
    public static Font F(float taille, FontStyle style = FontStyle.Regular) => new("Segoe UI", taille, style);

    /// <summary>
    /// Callers add their columns after this call, as ParametresPage does. Fill mode shares the
    /// grid's width among the columns by FillWeight. Each call creates new fonts through F.
    /// </summary>
    public static void StyleGrille(DataGridView g)
    {
        g.RowHeadersVisible = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToResizeRows = false;
        g.BackgroundColor = Color.White;
        g.BorderStyle = BorderStyle.None;
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        g.GridColor = Border;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // WinForms ignores the header's cell style colours while visual styles are on, so turning
        // them off lets the colours below take effect.
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.ColumnHeadersHeight = 38;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        g.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
        g.ColumnHeadersDefaultCellStyle.Font = F(9, FontStyle.Bold);
        // Set to the header's own back colour, so a selected header keeps the same look.
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(241, 245, 249);
        g.DefaultCellStyle.Font = F(9.5f);
        g.DefaultCellStyle.ForeColor = Text;
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
        g.DefaultCellStyle.SelectionForeColor = Text;
        g.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        g.RowTemplate.Height = 36;
    }

    /// <summary>Texte du badge de régime.</summary>
    public static string Etiquette(Regime r) => r switch
    {
        Regime.Reel => "RÉEL",
        Regime.ReelSimplifie => "RÉEL SIMPLIFIÉ",
        Regime.AutoEntrepreneur => "AUTO-ENTREPRENEUR",
        _ => "IFU"
    };

    /// <summary>(fond, texte) du badge de régime.</summary>
    public static (Color fond, Color texte) CouleursRegime(Regime r) => r switch
    {
        Regime.Reel => (Color.FromArgb(219, 234, 254), Color.FromArgb(29, 78, 216)),
        Regime.ReelSimplifie => (Color.FromArgb(237, 233, 254), Color.FromArgb(109, 40, 217)),
        Regime.AutoEntrepreneur => (Color.FromArgb(254, 243, 199), Color.FromArgb(180, 83, 9)),
        _ => (Color.FromArgb(220, 252, 231), Color.FromArgb(21, 128, 61))
    };

    /// <summary>Light tint of the regime's hue, for a declaration's row.</summary>
    public static Color TeinteLigne(Regime r)
    {
        Color c = CouleursRegime(r).fond;
        // Mixes one part of the badge colour with three parts of white. For Reel's (219, 234,
        // 254), integer division gives (246, 249, 254).
        return Color.FromArgb((c.R + 3 * 255) / 4, (c.G + 3 * 255) / 4, (c.B + 3 * 255) / 4);
    }

    public static string Icone(Regime r) => r switch
    {
        Regime.Reel => "🏢",
        Regime.ReelSimplifie => "🏬",
        Regime.AutoEntrepreneur => "🧑‍💼",
        _ => "🏪"
    };
}
