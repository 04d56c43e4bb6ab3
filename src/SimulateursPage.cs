/*
 * Builds two cards of amount fields, one for IFU and one for VAT. Any text change in any field
 * reruns Rafraichir, which takes fresh G12 and G50 line sets from the settings, fills them with
 * the amounts typed and shows the totals from Calcul.Total. The line sets are local and rebuilt on
 * every refresh, so the page keeps no result of its own.
 */
using System.Globalization;

namespace DeclarationDGI;

/// <summary>Simulateurs IFU et TVA : estimations avec les règles des Paramètres, sans rien créer.</summary>
public class SimulateursPage : Page
{
    /// <summary>
    /// Listed in the order Rafraichir gives them, by position, to the IFU lines of the G12.
    /// </summary>
    private readonly NumericUpDown caProduction = Nombre(), caServices = Nombre(), caAuto = Nombre();
    /// <summary>
    /// Listed in the order Rafraichir puts them into tva[0], tva[1] and tva[2].
    /// </summary>
    private readonly NumericUpDown tvaCollectee = Nombre(), tvaDeductible = Nombre(), creditReporte = Nombre();
    private readonly Label lblIfu = Resultat(), lblTva = Resultat();
    /// <summary>
    /// Shows the extra text that Calcul.Total returns for the G50.
    /// </summary>
    private readonly Label lblCredit = new() { AutoSize = true, ForeColor = Theme.Orange, Font = Theme.F(9.5f, FontStyle.Bold) };

    public SimulateursPage(MainForm app) : base(app)
    {
        var flux = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 8, 0, 0) };
        flux.Controls.Add(Carte("Simulateur IFU (forfaitaire)", new[]
        {
            ("CA — production / vente de biens (DA)", caProduction),
            ("CA — services / autres activités (DA)", caServices),
            ("CA — auto-entrepreneur (DA)", caAuto)
        }, lblIfu));
        flux.Controls.Add(Carte("Simulateur TVA (réel)", new[]
        {
            ("TVA collectée (DA)", tvaCollectee),
            ("TVA déductible (DA)", tvaDeductible),
            ("Crédit de TVA reporté (DA)", creditReporte)
        }, lblTva, lblCredit));
        Controls.Add(flux);
        Controls.Add(EnTete("Simulateurs", "Estimations rapides, non contractuelles"));
        // Docked controls are laid out from the back of the z-order, so bringing the filled panel
        // to the front lets it take the space the header leaves.
        flux.BringToFront();
    }

    private static Label Resultat() => new() { AutoSize = true, ForeColor = Theme.Navy, Font = Theme.F(14, FontStyle.Bold) };

    private CardPanel Carte(string titre, (string Libelle, NumericUpDown Champ)[] champs, params Label[] resultats)
    {
        var carte = new CardPanel { Width = 420, Margin = new Padding(0, 0, 16, 16) };
        carte.Controls.Add(new Label { Text = titre, Font = Theme.F(11, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) });
        // Each field takes 62 pixels, with its box 22 below its label, and each result takes 34.
        // For three fields and two results: 58 + 186 + 6 = 250, then 318, so the card is 328 high.
        int y = 58;
        foreach (var (libelle, champ) in champs)
        {
            carte.Controls.Add(UiAide.Etiq(libelle, 20, y));
            champ.Location = new Point(20, y + 22);
            champ.Width = 280;
            // The text is read at each keystroke (arrows included); Value only follows once the field is left.
            champ.TextChanged += (s, e) => Rafraichir();
            carte.Controls.Add(champ);
            y += 62;
        }
        y += 6;
        foreach (var r in resultats)
        {
            r.Location = new Point(20, y);
            carte.Controls.Add(r);
            y += 34;
        }
        carte.Height = y + 10;
        return carte;
    }

    /// <summary>The amount typed so far (0 while the text is not a number).</summary>
    private static decimal Lu(NumericUpDown n) =>
        decimal.TryParse(n.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var v) ? v : 0;

    public override void Rafraichir()
    {
        var p = App.Data.Parametres;
        // The lines of a new G12: each turnover taxed at its rate, the minimum then applied.
        var g12 = Modeles.LignesInitiales("G12", p);
        var ifu = g12.Where(x => x.Famille == "IFU").ToList();
        decimal[] ca = [Lu(caProduction), Lu(caServices), Lu(caAuto)];
        // The i-th IFU line gets the i-th amount. With a Taux of 5, a turnover of 1 000 000 gives
        // 50 000.00.
        for (int i = 0; i < ifu.Count; i++)
        {
            ifu[i].Base = ca[i];
            ifu[i].Montant = Math.Round(ca[i] * ifu[i].Taux / 100, 2);
        }
        lblIfu.Text = $"IFU estimé : {Calcul.Total("G12", g12, p, out _):N2} DA";

        // Collected, deductible, carried credit: the three VAT lines of a new G50.
        var g50 = Modeles.LignesInitiales("G50", p);
        var tva = g50.Where(x => x.Famille == "TVA").ToList();
        tva[0].Montant = Lu(tvaCollectee);
        tva[1].Montant = Lu(tvaDeductible);
        tva[2].Montant = Lu(creditReporte);
        lblTva.Text = $"TVA à payer : {Calcul.Total("G50", g50, p, out var info):N2} DA";
        // The IFU call discards this text, and only the VAT one is shown.
        lblCredit.Text = info;
    }
}
