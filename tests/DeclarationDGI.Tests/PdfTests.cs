/*
 * Fills the G12, G12 bis and G50 ter PDFs for a made-up company, then reads them back with
 * PDFsharp by decoding every text-showing operator into strings with their x positions. The tests
 * check page counts, values and the watermark on every page. They also check the Arabic output and
 * shaping, the preview handed to the system, and that G50 has no PDF. The last tests check that
 * offsets saved in PositionnementForm move drawn text, and that Annuler keeps none. Preparer
 * builds the data, Generer writes the file, and Lus reads it back; Pages keeps only the texts.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace DeclarationDGI.Tests;

public class PdfTests : EssaiBase
{
    /// <summary>
    /// Expected as a drawn string on every page of every filled form.
    /// </summary>
    private const string Filigrane = "VERSION D'ESSAI";

    /// <summary>A company and a declaration made as the wizard makes them, inside a main window.</summary>
    private static (MainForm f, Declaration d) Preparer(string code)
    {
        var data = DonneesNeuves();
        var c = new Contribuable
        {
            Nom = "SARL ESSAI PDF", NIF = "000116001234567", NIN = "109876543210987654", NumArticle = "31012345678",
            CodeActivite = "507101", Activite = "Commerce de détail", AdresseActivite = "5 rue Larbi Ben M'hidi, Oran",
            Wilaya = "Oran", Structure = "CDI Oran Est", Recette = "Oran Est", Commune = "Es Senia", CommuneAr = "السانية",
            Regime = Regime.Forfaitaire
        };
        // A new company is added, and the declaration is tied to it rather than to the one the
        // fresh data holds.
        data.Societes.Add(c);
        // G50 ter is quarterly, the others yearly. Regles is a copy of the settings, so the
        // declaration keeps its own rules.
        var d = new Declaration { Code = code, SocieteId = c.Id, Regime = Regime.Forfaitaire, Periode = code == "G50 ter" ? "T2/2025" : "2025", Regles = data.Parametres.Copie() };
        d.Lignes = Modeles.LignesInitiales(code, d.Regles, d.Regime);
        // Only rate lines are filled, amount = base × rate / 100. With the rates the G12 checks
        // imply, 2,000,000 at 5 gives 100,000 and 500,000 at 12 gives 60,000, for 160,000 in all.
        // The 400,000 is the forecast that G12 bis shows against the realised 500,000.
        foreach (var l in d.Lignes.Where(l => l.CalcParTaux))
            if (l.Libelle.StartsWith("Production")) { l.Base = 2_000_000; l.Montant = l.Base * l.Taux / 100; }
            else if (l.Libelle.StartsWith("Autres")) { l.Base = 500_000; l.Prevu = 400_000; l.Montant = l.Base * l.Taux / 100; }
        // G50 ter has no rate lines, so its first two amounts are set directly.
        if (code == "G50 ter") { d.Lignes[0].Montant = 1_200_000; d.Lignes[1].Montant = 84_500; }
        // Only G12 is split, so only its page 2 carries instalments: 80,000, 40,000 and 40,000 of
        // the 160,000.
        d.Fractionne = code == "G12";
        d.Total = Calcul.Total(code, d.Lignes, d.Regles, out _, d.Regime);
        data.Declarations.Add(d);
        return (new MainForm(data), d);
    }

    /// <summary>Generates the PDF as the program does; returns the message boxes met and the file.</summary>
    private static (List<string> messages, bool ok, string chemin) Generer(MainForm f, Declaration d)
    {
        // Written under the test root, with spaces turned into underscores, so "G12 bis" gives
        // G12_bis.pdf.
        string sortie = Path.Combine(Racine, d.Code.Replace(' ', '_') + ".pdf");
        bool ok = false;
        var messages = Repondre(() =>
        {
            // Generation is awaited by pumping the UI with Attendre inside Repondre, so message
            // boxes it raises are answered. Result is read only once the task has completed.
            var t = f.GenererPdfAsync(d, sortie);
            while (!t.IsCompleted) Attendre(20);
            ok = t.Result;
        });
        return (messages, ok, sortie);
    }

    private static List<List<string>> Pages(string chemin) => Lus(chemin).Select(p => p.Select(x => x.Texte).ToList()).ToList();

    /// <summary>
    /// The strings drawn on each page with the x of their start: PDFsharp writes a text of
    /// Windows-1252 characters one byte per character, any other text as two-byte glyph numbers
    /// read back through the font's ToUnicode map.
    /// </summary>
    private static List<List<(string Texte, double X)>> Lus(string chemin)
    {
        // Import mode opens the file for reading its objects and content streams.
        using var doc = PdfReader.Open(chemin, PdfDocumentOpenMode.Import);
        var res = new List<List<(string, double)>>();
        foreach (var page in doc.Pages.Cast<PdfPage>())
        {
            // One entry per font resource; null means single-byte Windows-1252 strings, otherwise
            // a glyph-to-text map.
            var cartes = new Dictionary<string, Dictionary<int, string>?>();
            var polices = page.Resources.Elements.GetDictionary("/Font");
            foreach (var nom in polices.Elements.Keys)
            {
                var police = polices.Elements.GetDictionary(nom);
                // Only Type0 fonts use two-byte glyph numbers mapped through ToUnicode.
                if (police.Elements.GetName("/Subtype") != "/Type0") { cartes[nom] = null; continue; }
                var carte = cartes[nom] = new Dictionary<int, string>();
                string cmap = Encoding.ASCII.GetString(police.Elements.GetDictionary("/ToUnicode").Stream.UnfilteredValue);
                // Each range <first><last><start> maps glyphs first..last to consecutive code
                // points from start. For example, <0010><0012><0041> maps glyphs 16, 17 and 18 to
                // A, B and C.
                foreach (Match m in Regex.Matches(cmap, @"<(\w+)>\s*<(\w+)>\s*<(\w+)>"))
                    for (int g = Hex(m.Groups[1].Value), u = Hex(m.Groups[3].Value); g <= Hex(m.Groups[2].Value); g++, u++) carte[g] = char.ConvertFromUtf32(u);
                // Single pairs between beginbfchar and endbfchar map one glyph to one code point.
                foreach (Match m in Regex.Matches(Regex.Match(cmap, "beginbfchar(.*?)endbfchar", RegexOptions.Singleline).Groups[1].Value, @"<(\w+)>\s*<(\w+)>"))
                    carte[Hex(m.Groups[1].Value)] = char.ConvertFromUtf32(Hex(m.Groups[2].Value));
            }
            var textes = new List<(string, double)>();
            Dictionary<int, string>? courante = null;
            // The x of a string is the sum of Td moves since its BT; only these two operators
            // change it.
            double x = 0;
            foreach (var op in ContentReader.ReadContent(page).OfType<COperator>())
            {
                string nom = op.OpCode.Name;
                if (nom == "Tf") courante = cartes[((CName)op.Operands[0]).Name];
                else if (nom == "BT") x = 0;
                else if (nom == "Td") x += Nombre(op.Operands[0]);
                // Tj carries its string as an operand, and TJ carries an array whose numbers are
                // kerning and are skipped; other operators yield no strings.
                var chaines = nom == "Tj" ? op.Operands.OfType<CString>() : nom == "TJ" ? ((CArray)op.Operands[0]).OfType<CString>() : Enumerable.Empty<CString>();
                foreach (var s in chaines.Select(c => c.Value))
                    textes.Add((courante == null ? Encoding.GetEncoding(1252).GetString(s.Select(c => (byte)c).ToArray())
                        : string.Concat(Enumerable.Range(0, s.Length / 2).Select(i => courante[s[2 * i] << 8 | s[2 * i + 1]])), x));
            }
            res.Add(textes);
        }
        return res;
    }

    private static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber);
    /// <summary>
    /// PDF numbers are written either as reals or as integers.
    /// </summary>
    private static double Nombre(CObject o) => o is CReal r ? r.Value : ((CInteger)o).Value;

    [Theory]
    [InlineData("G12", 2)]
    [InlineData("G12 bis", 2)]
    [InlineData("G50 ter", 1)]
    public void Formulaire_rempli_porte_ses_valeurs_sur_ses_pages_et_le_filigrane_partout(string code, int nbPages)
    {
        var (f, d) = Preparer(code);
        var (messages, ok, chemin) = Generer(f, d);
        // The form is disposed before the file is read; the file is closed once generation ends.
        f.Dispose();

        Assert.True(ok);
        Assert.Empty(messages);   // no "Champs introuvables"
        var pages = Pages(chemin);
        Assert.Equal(nbPages, pages.Count);
        Assert.All(pages, p => Assert.Contains(Filigrane, p));
        // (page, text); a text listed twice must be drawn twice.
        var attendus = code switch
        {
            // G12: header and table on page 1; page 2 split payment: 50 %, 25 %, 25 % in figures and words.
            "G12" => new[] { (0, "SARL ESSAI PDF"), (0, "000116001234567"), (0, "2 000 000,00"), (0, "100 000,00"), (0, "60 000,00"), (0, "160 000,00"),
                (1, "X"), (1, "80 000,00"), (1, Lettres.Montant(80_000)), (1, "40 000,00"), (1, "40 000,00"), (1, Lettres.Montant(40_000)), (1, Lettres.Montant(40_000)), (1, "25"), (1, "25"), (1, "25") },
            // G12 bis: realised against forecast turnover on page 2.
            "G12 bis" => new[] { (0, "SARL ESSAI PDF"), (0, "01/01/2025"), (0, "31/12/2025"), (1, "500 000,00"), (1, "400 000,00"), (1, "100 000,00"), (1, "160 000,00") },
            // G50 ter: AcroForm fields, second quarter.
            _ => new[] { (0, "SARL ESSAI PDF"), (0, "Es Senia"), (0, "2025"), (0, "1 200 000,00"), (0, "84 500,00") }
        };
        // Expectations are grouped by (page, text), so a text listed n times must be drawn at
        // least n times on that page. The failure message shows every text on the page.
        foreach (var g in attendus.GroupBy(a => a))
            Assert.True(pages[g.Key.Item1].Count(t => t == g.Key.Item2) >= g.Count(), $"{g.Key.Item2} (p. {g.Key.Item1 + 1}) : {string.Join(" | ", pages[g.Key.Item1])}");
        // Page 2 spells out the instalments only, never the 160,000 total in words.
        if (code == "G12") Assert.DoesNotContain(Lettres.Montant(160_000), pages[1]);
    }

    [Fact]
    public void Previsualiser_remet_au_bureau_le_G12_rempli_du_dossier_temporaire()
    {
        var (f, d) = Preparer("G12");
        // The preview file in the temp folder is deleted first, so the check proves it was written
        // anew.
        string apercu = Path.Combine(Path.GetTempPath(), "apercu_G12.pdf");
        File.Delete(apercu);
        // What the wizard's "Prévisualiser le PDF" runs.
        Assert.Equal([apercu], Bureau(() => f.ApercuPdf(d)));
        f.Dispose();
        Assert.Contains("SARL ESSAI PDF", Pages(apercu)[0]);
    }

    [Fact]
    public void G12_en_arabe_porte_l_en_tete_et_les_lettres_en_arabe()
    {
        // Arabic mode is switched on for the whole test and switched off in finally, so later
        // tests run in French.
        Loc.Definir(true);
        try
        {
            var (f, d) = Preparer("G12");
            var (messages, ok, chemin) = Generer(f, d);
            f.Dispose();

            Assert.True(ok);
            Assert.Empty(messages);
            var pages = Pages(chemin);
            // Commune and place in Arabic: "السانية" in its isolated, initial, medial and final forms, right to left.
            Assert.Contains("\uFE94\uFEF4\uFEE7\uFE8E\uFEB4\uFEDF\uFE8D", pages[0]);
            // The Arabic commune name replaces the French one rather than being added next to it.
            Assert.DoesNotContain("Es Senia", pages[0]);
            // The 80,000 instalment is spelled in Arabic words, then shaped and put in visual
            // order.
            Assert.Contains(Arabe.Visuel(LettresAr.Montant(80_000)), pages[1]);
            Assert.All(pages, p => Assert.Contains(Arabe.Visuel("نسخة تجريبية"), p));
        }
        finally { Loc.Definir(false); }
    }

    [Theory]
    [InlineData("لا", "\uFEFB")]                                                  // lam-alef alone
    [InlineData("سلام", "\uFEE1\uFEFC\uFEB3")]                                   // lam-alef joined to the letter before
    [InlineData("ولاية 16", "16 \uFE94\uFEF3\uFEFB\uFEED")]                       // digits kept as read, run order reversed
    [InlineData("ب (1 234,50 دج)", "(\uFE9D\uFEA9 1 234,50) \uFE8F")]             // brackets mirrored, number kept whole
    [InlineData("SARL Oran 2025", "SARL Oran 2025")]                               // no Arabic letter: unchanged
    public void Arabe_visuel_donne_les_formes_contextuelles_en_ordre_visuel(string texte, string attendu) =>
        Assert.Equal(attendu, Arabe.Visuel(texte));

    [Fact]
    public void G50_n_a_pas_de_pdf()
    {
        var (f, d) = Preparer("G50");
        // PdfDisponible is false, and generating anyway only shows a message and writes no file.
        Assert.False(f.PdfDisponible(d));
        var (messages, ok, chemin) = Generer(f, d);
        f.Dispose();

        Assert.False(ok);
        Assert.False(File.Exists(chemin));
        Assert.Contains(messages, m => m.Contains("Le remplissage PDF du formulaire G50 n'est pas encore disponible."));
    }

    [Fact]
    public void Positionnement_liste_les_champs_sur_la_page_et_le_decalage_enregistre_passe_dans_le_pdf()
    {
        var (f, d) = Preparer("G12");
        // The company name's x before any offset, read from a first generated file.
        double avant = Lus(Generer(f, d).chemin)[0].First(t => t.Texte == "SARL ESSAI PDF").X;
        using (var pos = new PositionnementForm(f))
        {
            pos.Show();
            Attendre();
            var grille = (DataGridView)Champ(pos, "grille")!;
            List<string> Cles() => grille.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Tag).ToList();
            Assert.Equal(910, ((ApercuPage)Champ(pos, "apercu")!).Fond!.Width);   // the page picture behind the fields
            ((ComboBox)Champ(pos, "cboForme")!).SelectedIndex = 1;
            Assert.Contains("@B_NOM", Cles());
            Assert.Contains("@P2_R0_IFU", Cles());
            ((ComboBox)Champ(pos, "cboForme")!).SelectedIndex = 0;
            Assert.Contains("@G12_T3_IFU", Cles());

            grille.ClearSelection();
            grille.Rows[Cles().IndexOf("@G12_NOM")].Selected = true;
            ((NumericUpDown)Champ(pos, "numPas")!).Value = 10;
            Cliquer(pos, "▶");
            Cliquer(pos, "Enregistrer");
        }
        Assert.Equal(new[] { 10.0, 0 }, f.Data.Parametres.DecalagesPdf["G12|@G12_NOM"]);
        double apres = Lus(Generer(f, d).chemin)[0].First(t => t.Texte == "SARL ESSAI PDF").X;
        f.Dispose();
        // Regenerating moves the name by exactly 10, compared to 3 decimals.
        Assert.Equal(avant + 10, apres, 3);
    }

    [Fact]
    public void Positionnement_une_grille_triee_suit_ses_champs_et_Annuler_ne_garde_rien()
    {
        var (f, _) = Preparer("G12");
        using (var pos = new PositionnementForm(f))
        {
            pos.Show();
            Attendre();
            var grille = (DataGridView)Champ(pos, "grille")!;
            // A click on the "Champ" header.
            typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(grille, new object[] { new DataGridViewCellMouseEventArgs(0, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
            var ligne = grille.Rows.Cast<DataGridViewRow>().First(r => (string)r.Tag == "@G12_NOM");
            grille.ClearSelection();
            ligne.Selected = true;
            ((NumericUpDown)Champ(pos, "numPas")!).Value = 10;
            Cliquer(pos, "▶");
            // After sorting, only the selected field's row shows a non-zero offset, so offsets
            // follow each row's Tag, not its position. Zero is displayed as "0,0".
            Assert.Equal(new[] { "@G12_NOM" }, grille.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells[1].Value != "0,0").Select(r => (string)r.Tag));
            // Another form, then Annuler: the settings keep none of it.
            ((ComboBox)Champ(pos, "cboForme")!).SelectedIndex = 1;
            Cliquer(pos, "Annuler");
        }
        // Annuler discards every offset, including those made before switching to another form.
        Assert.Empty(f.Data.Parametres.DecalagesPdf);
        f.Dispose();
    }
}
