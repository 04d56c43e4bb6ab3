/*
 * Tests for writing amounts out in words and for contact links. The first test reads the words
 * field of the G12 payment page from PdfRemplisseur.Valeurs, in French and then with Arabic
 * switched on. The amount theory fixes French agreement rules and Arabic forms, and adds the
 * currency units only when there is a fractional part. The link theory fixes how phone entries are
 * normalized into WhatsApp links and how e-mail entries become mailto links.
 */
using System.Globalization;

namespace DeclarationDGI.Tests;

public class LettresTests : EssaiBase
{
    [Fact]
    public void La_page_de_paiement_du_G12_ecrit_le_montant_en_lettres_dans_la_langue()
    {
        var c = new Contribuable { Regime = Regime.Forfaitaire };
        var d = new Declaration { Code = "G12", Regime = Regime.Forfaitaire, Periode = "2026", Total = 81_200 };
        // Valeurs maps a field name to its value for a form, company and declaration, and this key
        // holds the payment amount in words.
        string Lettres() => PdfRemplisseur.Valeurs("G12", c, d)["@P2_PAY_INT_LETTRES"].Valeur;

        // Here 81 200 is written in words, with a capital first letter and no currency unit for a
        // whole amount.
        Assert.Equal("Quatre-vingt-un mille deux cents", Lettres());
        Loc.Definir(true);
        // After Loc.Definir(true), the same field is written in Arabic, and finally resets the
        // language whatever the outcome.
        try { Assert.Equal("واحد وثمانون ألفًا ومائتان", Lettres()); }
        finally { Loc.Definir(false); }
    }

    [Theory]
    [InlineData("fr", "0", "Zéro")]
    [InlineData("fr", "21", "Vingt et un")]
    [InlineData("fr", "71", "Soixante et onze")]
    [InlineData("fr", "80", "Quatre-vingts")]
    [InlineData("fr", "99", "Quatre-vingt-dix-neuf")]
    [InlineData("fr", "200", "Deux cents")]
    [InlineData("fr", "80000", "Quatre-vingt mille")]
    [InlineData("fr", "2000000", "Deux millions")]
    [InlineData("fr", "1234567.89", "Un million deux cent trente-quatre mille cinq cent soixante-sept dinars et quatre-vingt-neuf centimes")]
    [InlineData("ar", "21", "واحد وعشرون")]
    [InlineData("ar", "2000", "ألفان")]
    [InlineData("ar", "3000", "ثلاثة آلاف")]
    [InlineData("ar", "200000", "مائتا ألف")]
    [InlineData("ar", "1500.25", "ألف وخمسمائة دينار وخمسة وعشرون سنتيم")]
    public void Montant_en_lettres(string langue, string montant, string attendu)
    {
        var v = decimal.Parse(montant, CultureInfo.InvariantCulture);
        // A whole amount is written without units, while 1234567.89 adds dinars and centimes. In
        // French, 80 and 200 take an s when they end the number, but not in 80000.
        Assert.Equal(attendu, langue == "ar" ? LettresAr.Montant(v) : DeclarationDGI.Lettres.Montant(v));
    }

    /// <summary>
    /// A national number starting with 0, with 00213, or with nine bare digits becomes 213 followed
    /// by the nine digits. A number starting with + keeps its own country code, and too few digits
    /// gives an empty string. E-mail entries are trimmed, and an empty entry gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(true, "06 61 23 45 67", "https://wa.me/213661234567")]
    [InlineData(true, "00213 661 23 45 67", "https://wa.me/213661234567")]
    [InlineData(true, "661234567", "https://wa.me/213661234567")]
    [InlineData(true, "+33 6 12 34 56 78", "https://wa.me/33612345678")]
    [InlineData(true, "12 34", "")]
    [InlineData(false, " contact@societe.dz ", "mailto:contact@societe.dz")]
    [InlineData(false, "", "")]
    public void Liens_WhatsApp_et_e_mail(bool whatsapp, string saisie, string lien) =>
        Assert.Equal(lien, whatsapp ? Contact.UrlWhatsApp(saisie) : Contact.UrlEmail(saisie));
}
