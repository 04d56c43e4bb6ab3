/*
 * Fills official tax-declaration PDFs (codes "G12", "G12 bis" and "G50 ter") by drawing text onto
 * the page content rather than by setting form values. Valeurs builds, for one form code, a map
 * from field key to an Ecriture holding the text, its alignment and an optional box count. Remplir
 * opens the source PDF and resolves each key, in order, to a point anchor, a fixed rectangle from
 * the Zones table, or the widget rectangle of an AcroForm field. It then draws the text with
 * PDFsharp, shrinking the font to fit. The static Loc.Ar flag is read throughout and switches
 * anchors, zones and alignment to right-to-left. Keys that cannot be placed are returned to the
 * caller.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Drawing;

namespace DeclarationDGI
{
    /// <summary>Remplit une déclaration fiscale en dessinant les valeurs directement sur le PDF officiel.</summary>
    public static class PdfRemplisseur
    {
        /// <summary>
        /// Page height in points, used by Z and Geometrie to convert between top-down and bottom-up
        /// y; Remplir uses each page's real MediaBox height instead.
        /// </summary>
        const double HautPage = 841.92;

        /// <summary>Emplacement imprimé d'un champ (page 0-index, haut mesuré depuis le bas en points PDF).</summary>
        public static (int page, double haut) Emplacement(string cle)
        {
            // A point anchor wins over a zone, and a zone reports its top edge y2; the height is
            // bottom-up, and an unknown key yields 0 on the page chosen by PageDe.
            var page = PageDe(cle);
            if (PointDe(cle, out var pt))
                return (page, pt.y);
            if (ZoneDe(cle, out var z))
                return (page, z.y2);
            return (page, 0);
        }

        /// <summary>Cases à cocher du paiement en un seul versement ou fractionné (page 2).</summary>
        const string CaseIntegral = "check1";
        const string CaseFractionne = "check2";
        /// <summary>Points d'ancrage de l'en-tête (texte aligné à gauche).</summary>
        static readonly Dictionary<string, (double x, double y)> Points = new()
        {
            { "@DIW", (70.4, 776.4) },
            { "@STRUCTURE", (87.3, 764.6) },
            { "@RECETTE", (138.9, 753) },
            { "@COMMUNE", (98.5, 741.2) }
        };
        /// <summary>Points d'ancrage de l'en-tête en version arabe (texte aligné à droite).</summary>
        static readonly Dictionary<string, (double x, double y)> PointsAr = new()
        {
            { "@DIW", (476.5, 776.4) },
            { "@STRUCTURE", (536, 764.6) },
            { "@RECETTE", (508.5, 753) },
            { "@COMMUNE", (543.5, 741.2) }
        };
        /// <summary>Zones propres à la version arabe.</summary>
        static readonly Dictionary<string, (double x1, double y1, double x2, double y2)> ZonesAr = new()
        {
            { "@G12_LIEU", (234, 85, 297, 94.9) },
            { "@P2_LIEU", (440, HautPage - 532.5, 507, HautPage - 518.5) }
        };

        /// <summary>
        /// Lower bound for the per-cell font search in Remplir's first pass over table cells.
        /// </summary>
        const double TailleMiniTableau = 6.5;
        /// <summary>
        /// In Arabic mode the right-aligned anchors win; any key absent from PointsAr still falls
        /// back to the left-aligned table.
        /// </summary>
        static bool PointDe(string cle, out (double x, double y) pt)
        {
            if (Loc.Ar && PointsAr.TryGetValue(cle, out pt)) return true;
            return Points.TryGetValue(cle, out pt);
        }
        /// <summary>
        /// ZonesAr overrides only the two place-of-declaration zones; every other key keeps its
        /// common rectangle in both languages.
        /// </summary>
        static bool ZoneDe(string cle, out (double x1, double y1, double x2, double y2) z)
        {
            if (Loc.Ar && ZonesAr.TryGetValue(cle, out z)) return true;
            return Zones.TryGetValue(cle, out z);
        }
        #region Moteur

        /// <summary>
        /// Indexed by quarter minus one: the AcroForm field names for the salaries amount and the
        /// IRG amount of each quarter on the G50 ter.
        /// </summary>
        static readonly (string salaires, string irg)[] ChampsTrimestres =
        {
            ("Texte73", "Texte77"), ("Texte74", "Texte78"),
            ("Texte75", "Texte79"), ("Texte76", "Texte80")
        };

        #endregion
        #region Génération
        
        /// <summary>
        /// Takes left, top and bottom measured from the page top, plus right, and returns (x1,
        /// bottom, x2, top) in bottom-up points; Z(510, 168.1, 562, 182.1) gives (510, 659.82, 562,
        /// 673.82).
        /// </summary>
        static (double x1, double y1, double x2, double y2) Z(double x1, double haut, double x2, double bas) => (x1, HautPage - bas, x2, HautPage - haut);

        static Dictionary<string, (double x1, double y1, double x2, double y2)> ConstruireZones()
        {
            var zones = new Dictionary<string, (double x1, double y1, double x2, double y2)>
            {
                { "@IFU_A_PAYER", (487, 135.5, 581, 156.5) },

                // Champs de la page 1 du G12 bis.
                { "@B_ANNEE", Z(510, 168.1, 562, 182.1) }, { "@B_DU", Z(236, 204.2, 331, 218.2) }, { "@B_AU", Z(350, 204.2, 430, 218.2) },
                { "@B_NOM", Z(166, 292.9, 450, 306.1) }, { "@B_ACTIVITE", Z(134, 310.9, 460, 324.1) }, { "@B_DATEDEB", Z(142, 328.9, 495, 342.1) },
                { "@B_ADR_ACT", Z(201, 410.8, 485, 424) }, { "@B_ADR_DOM", Z(196, 428.4, 460, 441.6) }, { "@B_NIF", Z(197, 445.9, 488, 459.1) },
                { "@B_NIN", Z(205, 463.3, 488, 476.5) }, { "@B_ART", Z(168, 480.8, 520, 494) }, { "@B_TEL", Z(133, 498.3, 520, 511.5) },
                { "@B_NBSAL", Z(120, 544.2, 500, 557.4) }, { "@B_SALBRUT", Z(208, 562.2, 435, 575.4) },
                { "@B_CHARGES", Z(200, 580.3, 443, 593.5) }, { "@B_IRG", Z(179, 598.4, 383, 611.6) },

                // Cases d'exonération.
                { "@B_EXO_ANADE", Z(124.2, 379.7, 136.2, 391.7) }, { "@B_EXO_CNAC", Z(220.4, 379.7, 232.4, 391.7) },
                { "@B_EXO_ANGEM", Z(312.3, 380, 324.3, 392) }, { "@B_EXO_ARTISANAT", Z(449.1, 377.5, 461.1, 389.5) },
                { "@B_EXO_AUTRES", Z(561.7, 375.6, 573.7, 387.6) },
                { "@B_NOUVEAU", Z(303.1, 751.7, 324.5, 768.7) }, // nouveau contribuable
            };
            // Tableau des revenus du G12 bis (page 2) : quatre rangées, huit colonnes.
            (double haut, double bas)[] rangees = { (96.9, 147.6), (148.6, 181.9), (182.9, 234.6), (235.6, 260.6) };
            (string suf, double x1, double x2)[] cols = { ("RIMP", 129.6, 176.8), ("RGLOB", 227.5, 290.2), ("REXO", 177.8, 226.5), ("PIMP", 291.2, 347), ("PEXO", 348, 396.5), ("PGLOB", 397.5, 453.3), ("COMP", 454.3, 524.1), ("IFU", 525.1, 582.3) };
            // Produces 32 keys, from @P2_R0_RIMP to @P2_R3_IFU; the columns are not listed left to
            // right, but each carries its own x range; row 3 receives the totals in ValeursG12Bis.
            for (int r = 0; r < rangees.Length; r++)
                foreach (var c in cols) zones[$"@P2_R{r}_{c.suf}"] = Z(c.x1, rangees[r].haut, c.x2, rangees[r].bas);
            zones["@P2_IFU_A_PAYER"] = Z(426, 437.5, 582, 456.3);
            zones["@P2_LIEU"] = Z(80, 520.5, 154, 534.5);
            // G12, page 1.
            zones["@G12_NOM"] = Z(146, 229.6, 468, 244.5); zones["@G12_ACT"] = Z(116, 246.5, 483, 261.4);
            zones["@G12_DATE"] = Z(122, 263.5, 510, 278.4); zones["@G12_ADRACT"] = Z(175, 339.4, 502, 354.3);
            zones["@G12_ADRDOM"] = Z(170, 356.3, 481, 371.2); zones["@G12_NIF"] = Z(171, 373.2, 505, 388.2);
            zones["@G12_NIN"] = Z(178, 390.2, 506, 404.7); zones["@G12_ART"] = Z(146, 406.7, 535, 421.6);
            zones["@G12_ANNEE"] = Z(514, 153, 548, 164.3);
            zones["@G12_EXO_ANADE"] = Z(99.4, 307.1, 111.2, 319.7); zones["@G12_EXO_CNAC"] = Z(207.4, 307.1, 219.2, 319.7);
            zones["@G12_EXO_ANGEM"] = Z(313.9, 308.2, 325.8, 320.8); zones["@G12_EXO_ARTISANAT"] = Z(439.6, 307.8, 451.8, 320);
            zones["@G12_EXO_AUTRES"] = Z(564.8, 308.2, 576.7, 320.4);
            // Tableau du G12 : quatre rangées, quatre colonnes, avec une petite marge intérieure.
            (double haut, double bas)[] rangeesG12 = { (477.4, 503.3), (503.3, 521.3), (521.3, 549.7), (549.7, 567.7) };
            (string suf, double x1, double x2)[] colsG12 = { ("GLOB", 233.6, 330.8), ("IMP", 330.8, 389.9), ("EXO", 389.9, 467.6), ("IFU", 467.6, 582.5) };
            // The 1.5-point side and 1-point vertical inset keeps text off the grid lines: row 0
            // GLOB becomes Z(235.1, 478.4, 329.3, 502.3), i.e. y from 339.62 to 363.52.
            for (int r = 0; r < rangeesG12.Length; r++)
                foreach (var c in colsG12) zones[$"@G12_T{r}_{c.suf}"] = Z(c.x1 + 1.5, rangeesG12[r].haut + 1, c.x2 - 1.5, rangeesG12[r].bas - 1);
            // Given bottom-up; the key has no "@P2_" prefix, so it is drawn on page index 0.
            zones["@G12_LIEU"] = (139, 76.3, 201, 86.2);
            // Paiement (page 2) : NIF, NIN et cases à cocher.
            zones["@P2_PAY_NIF"] = (200.7, 772.4, 494.3, 783.5);
            zones["@P2_PAY_NIN"] = (202.2, 760.6, 494, 771.6);
            // The box zones are used only when the form has no check1 or check2 field, in which
            // case Remplir redirects the tick here.
            zones["@P2_PAY_CASE_INTEGRAL"] = Z(304.6, 97.2, 319.5, 111);
            zones["@P2_PAY_CASE_FRAC"] = Z(304.6, 259.2, 319.5, 273);
            // Montants en chiffres, en lettres et année : paiement intégral puis trois tranches.
            zones["@P2_PAY_INT_CHIFFRES"] = (71.8, 672.3, 232.8, 684.4);
            zones["@P2_PAY_INT_LETTRES"] = (69.5, 660.8, 229, 671.8);
            zones["@P2_PAY_INT_ANNEE"] = (507.9, 707.1, 536.9, 718.2);
            zones["@P2_PAY_T1_CHIFFRES"] = (72.2, 511.1, 231.6, 524);
            zones["@P2_PAY_T1_LETTRES"] = (69.2, 498.6, 229, 510.8);
            zones["@P2_PAY_T1_ANNEE"] = (493.1, 547.2, 522.2, 558.3);
            zones["@P2_PAY_T2_CHIFFRES"] = (71.1, 377.3, 230.5, 388);
            zones["@P2_PAY_T2_LETTRES"] = (68.4, 364.9, 227.9, 375.5);
            zones["@P2_PAY_T2_ANNEE"] = (442.9, 410.7, 471.9, 421.7);
            zones["@P2_PAY_T3_CHIFFRES"] = (71.1, 240.9, 230.5, 251.5);
            zones["@P2_PAY_T3_LETTRES"] = (70, 229.5, 229.4, 240.2);
            zones["@P2_PAY_T3_ANNEE"] = (441.9, 275.1, 471, 286.1);
            // Minimum de perception : montant et année.
            zones["@P2_PAY_MIN_MONTANT"] = (368, 111.6, 432, 120.6);
            zones["@P2_PAY_MIN_ANNEE"] = (433.7, 134.2, 472.4, 143.2);
            // NIF, article d'imposition et code d'activité du G50 ter.
            zones["@T_NIF"] = (50.2, 401.2, 226.5, 424.4);
            // The three @T_ keys also lack the "@P2_" prefix and land on page index 0; they are
            // split into equal boxes when the Ecriture has a box count.
            zones["@T_ART"] = (72.7, 363.4, 203.7, 386.7);
            zones["@T_CODE"] = (85.3, 330.6, 191.5, 345.8);
            return zones;
        }

        /// <summary>
        /// Built once at type initialisation; ConstruireZones only reads the HautPage constant, so
        /// the initialisation order is not a concern.
        /// </summary>
        static readonly Dictionary<string, (double x1, double y1, double x2, double y2)> Zones = ConstruireZones();

        /// <summary>Page d'un champ : la page 2 pour les champs « @P2_ » et les cases de paiement, sinon la page 1.</summary>
        static int PageDe(string cle) => cle.StartsWith("@P2_") || cle == CaseIntegral || cle == CaseFractionne ? 1 : 0;
        /// <summary>
        /// Cells of the G12 bis revenue grid and the G12 grid; Remplir gives all such cells on a
        /// page one shared font size.
        /// </summary>
        static bool EstTableau(string cle) => cle.StartsWith("@P2_R", StringComparison.Ordinal) || cle.StartsWith("@G12_T", StringComparison.Ordinal);

        public static bool Geometrie(string cle, out double x, out double haut, out double larg, out double hauteur, out bool point)
        {
            x = haut = larg = hauteur = 0;
            point = false;
            // Translating the checkbox names lets a caller obtain geometry for them even though
            // they have no "@" entry.
            if (cle == CaseIntegral) cle = "@P2_PAY_CASE_INTEGRAL";
            else if (cle == CaseFractionne) cle = "@P2_PAY_CASE_FRAC";

            if (PointDe(cle, out var pt))
            {
                x = (Loc.Ar && PointsAr.ContainsKey(cle)) ? pt.x - 120 : pt.x;
                haut = HautPage - pt.y - 9;
                larg = 0;
                hauteur = 11;
                point = true;
                return true;
            }
            if (ZoneDe(cle, out var z))
            {
                x = z.x1;
                haut = HautPage - z.y2;
                larg = z.x2 - z.x1;
                hauteur = z.y2 - z.y1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// French grouping with two decimals, with narrow and non-breaking spaces turned into plain
        /// spaces, so 1234567.5 becomes "1 234 567,50".
        /// </summary>
        static string Nb(decimal v)
        {
            return v.ToString("N2", new CultureInfo("fr-FR")).Replace('\u202F', ' ').Replace('\u00A0', ' ');
        }

        /// <summary>Texte aligné à gauche.</summary>
        static Ecriture T(string s) => new(s ?? "", Alignement.Gauche);
        /// <summary>Texte gauche sensible à la langue : en arabe, le nom géographique est traduit.</summary>
        static Ecriture Ge(Contribuable c, string s) => new(Loc.Ar ? Geo.EnArabe(s, c.Wilaya) : (s ?? ""), Alignement.Gauche);
        /// <summary>Commune : en arabe, le nom arabe saisi l'emporte s'il existe.</summary>
        static Ecriture GeCommune(Contribuable c) => Loc.Ar && !string.IsNullOrWhiteSpace(c.CommuneAr) ? new(c.CommuneAr.Trim(), Alignement.Gauche) : Ge(c, c.Commune);
        /// <summary>Lieu de déclaration : en arabe, une ville saisie en arabe l'emporte sur la commune.</summary>
        static Ecriture GeLieu(Contribuable c) => Loc.Ar && !string.IsNullOrWhiteSpace(c.VilleAr) ? new(c.VilleAr.Trim(), Alignement.Gauche) : GeCommune(c);
        /// <summary>
        /// Amounts are tagged right-aligned, but Remplir turns them left-aligned when
        /// montantsAGauche is set outside Arabic mode.
        /// </summary>
        static Ecriture N(decimal v) => new(Nb(v), Alignement.Droite);

        /// <summary>Table de correspondance champ PDF → valeur pour le formulaire demandé (null s'il n'est pas pris en charge).</summary>
        public static Dictionary<string, Ecriture> Valeurs(string code, Contribuable c, Declaration d, IEnumerable<Declaration> memeExercice = null)
        {
            // The comparison is exact on the code string; any other code returns null, and the
            // caller must handle that before Remplir.
            if (code == "G50 ter") return ValeursG50Ter(c, d, memeExercice);
            if (code == "G12 bis") return ValeursG12Bis(c, d);
            if (code != "G12") return null;
            var v = new Dictionary<string, Ecriture>
            {
                ["@DIW"] = Ge(c, c.Wilaya), ["@STRUCTURE"] = T(c.Structure), ["@RECETTE"] = Ge(c, c.Recette),
                ["@COMMUNE"] = GeCommune(c),
                ["@G12_ANNEE"] = T(d.Periode), ["@G12_NOM"] = T(c.Nom), ["@G12_ACT"] = T(c.Activite),
                ["@G12_DATE"] = T(c.DateDebutActivite), ["@G12_ADRACT"] = T(c.AdresseActivite), ["@G12_ADRDOM"] = T(c.AdresseDomicile),
                ["@G12_NIF"] = T(c.NIF), ["@G12_NIN"] = T(c.NIN), ["@G12_ART"] = T(c.NumArticle)
            };
            // The fiscal year drives both the exemption box and the two-digit year of the payment
            // frame.
            int annee = Echeances.AnneeFiscale(d.Periode);
            // Maps the category returned by Exo.CaseFormulaire to its box key; null or any other
            // value ticks nothing.
            string exo = Exo.CaseFormulaire(c, annee) switch { "ANADE" => "@G12_EXO_ANADE", "CNAC" => "@G12_EXO_CNAC", "ANGEM" => "@G12_EXO_ANGEM", "ARTISANAT" => "@G12_EXO_ARTISANAT", "AUTRES" => "@G12_EXO_AUTRES", _ => null };
            if (exo != null) v[exo] = new Ecriture("X", Alignement.Centre);

            // Trois rangées de détail puis la rangée des totaux. Colonnes : base globale, base imposable, exonération, IFU.
            var rangees = new[] { new[] {"@G12_T0_GLOB","@G12_T0_IMP","@G12_T0_EXO","@G12_T0_IFU"}, new[] {"@G12_T1_GLOB","@G12_T1_IMP","@G12_T1_EXO","@G12_T1_IFU"}, new[] {"@G12_T2_GLOB","@G12_T2_IMP","@G12_T2_EXO","@G12_T2_IFU"}, new[] {"@G12_T3_GLOB","@G12_T3_IMP","@G12_T3_EXO","@G12_T3_IFU"} };
            // Sums across every IFU line, including lines that share a row, to feed the totals
            // row.
            decimal baseT = default, imp = default, exoT = default;
            foreach (var l in d.Lignes.Where(x => x.Famille == "IFU"))
            {
                // The row comes from the label prefix: "Auto-" goes to row 2, "Autres" to row 1
                // and anything else to row 0; a later line in the same row overwrites its cells.
                int rang = l.Libelle.StartsWith("Auto-") ? 2 : l.Libelle.StartsWith("Autres") ? 1 : 0;
                // All-zero lines are skipped, leaving their row blank and adding nothing to the
                // totals.
                if (l.Base == 0 && l.Montant == 0) continue;
                v[rangees[rang][0]] = N(l.Base);
                // The taxable base is the base minus the exempt part: base 500000 with 200000
                // exempt shows 300000.
                v[rangees[rang][1]] = N(l.Base - l.Exonere);
                if (l.Exonere != 0) v[rangees[rang][2]] = N(l.Exonere);
                v[rangees[rang][3]] = N(l.Montant);
                baseT += l.Base; exoT += l.Exonere;
                imp += l.Montant;
            }
            if (baseT != 0 || imp != 0)
            {
                v[rangees[3][0]] = N(baseT);
                v[rangees[3][1]] = N(baseT - exoT);
                if (exoT != 0) v[rangees[3][2]] = N(exoT);
                // For an auto-entrepreneur the total IFU cell is the plain sum; otherwise it is
                // the larger of that sum and d.Total, so it never shows less than the declaration
                // total.
                v[rangees[3][3]] = N(d.Regime == Regime.AutoEntrepreneur ? imp : Math.Max(imp, d.Total));
            }
            // Drawn only when non-zero, so a zero total leaves the amount-to-pay zone blank.
            if (d.Total != 0) v["@IFU_A_PAYER"] = N(d.Total);

            v["@G12_LIEU"] = GeLieu(c);

            // Paiement en totalité (case « check1 ») ou fractionné en trois tranches (« check2 »).
            AjouterPaiementG12(v, c, d, annee);
            return v;
        }

        /// <summary>Cadre de paiement du G12 (page 2) : minimum de perception, paiement intégral ou en trois tranches.</summary>
        static void AjouterPaiementG12(Dictionary<string, Ecriture> v, Contribuable c, Declaration d, int annee)
        {
            v["@P2_PAY_NIF"] = T(c.NIF);
            v["@P2_PAY_NIN"] = T(c.NIN);
            // With no rules attached to the declaration, a default Parametres is used for the
            // minimum and the recomputed total.
            var r = d.Regles ?? new Parametres();
            // The year is reduced to two digits with zero padding: 2024 gives "24" and 2005 gives
            // "05".
            string anneeDeuxChiffres = (annee % 100).ToString("00", CultureInfo.InvariantCulture);
            decimal minimum = Calcul.MinimumApplicable(d.Lignes, r, d.Regime);
            // Auto-entrepreneur au minimum de perception : seul le cadre du minimum est rempli.
            if (d.Regime == Regime.AutoEntrepreneur && d.PaiementMinimum)
            {
                // In this case the total is neither computed nor drawn; only the minimum and the
                // year appear.
                v["@P2_PAY_MIN_MONTANT"] = N(minimum);
                v["@P2_PAY_MIN_ANNEE"] = T(anneeDeuxChiffres);
                return;
            }
            // A positive declared total is used as is; otherwise it is recomputed. If it is still
            // zero or negative, only NIF and NIN remain filled.
            decimal total = d.Total > 0 ? d.Total : Calcul.Total(d.Code, d.Lignes, r, out _, d.Regime);
            if (total <= 0) return;
            // Only the first three instalments of the schedule are ever drawn.
            var t = Calcul.Echeancier(total, minimum, d.Fractionne);
            var coche = new Ecriture("X", Alignement.Centre);
            // "Under the minimum" applies only to an unsplit payment; a split payment never fills
            // the minimum frame.
            bool sousMinimum = total <= minimum && !d.Fractionne;
            bool exonere = Exo.CaseFormulaire(c, annee) != null;
            // Sous le minimum : le cadre du minimum est rempli ; un assujetti exonéré s'arrête là.
            if (sousMinimum) { v["@P2_PAY_MIN_MONTANT"] = N(total); v["@P2_PAY_MIN_ANNEE"] = T(anneeDeuxChiffres); if (exonere) return; }
            // The full-payment frame is used when the payment is under the minimum (and the
            // taxpayer is not exempt), unsplit, or when the schedule has fewer than three
            // instalments, so a split request yielding two instalments still prints as full
            // payment; a non-exempt taxpayer under the minimum gets both frames.
            if (sousMinimum || !d.Fractionne || t.Count < 3)
            {
                v[CaseIntegral] = coche;
                v["@P2_PAY_INT_CHIFFRES"] = N(total);
                v["@P2_PAY_INT_LETTRES"] = T(Lettres.Montant(total));
                v["@P2_PAY_INT_ANNEE"] = T(anneeDeuxChiffres);
            }
            else
            {
                // Each of the three instalments is written in figures and in words, followed by
                // the same two-digit year.
                v[CaseFractionne] = coche;
                for (int i = 0; i < 3; i++)
                {
                    var pre = "@P2_PAY_T" + (i + 1);
                    v[pre + "_CHIFFRES"] = N(t[i].Montant);
                    v[pre + "_LETTRES"] = T(Lettres.Montant(t[i].Montant));
                    v[pre + "_ANNEE"] = T(anneeDeuxChiffres);
                }
            }
        }
        /// <summary>
        /// Keeps only letters and digits, so "12-345 67" becomes "1234567"; null gives "".
        /// </summary>
        static string Alnum(string s) { if (s == null) return ""; return new string(s.Where(char.IsLetterOrDigit).ToArray()); }

        /// <summary>
        /// Most targets are AcroForm field names resolved from the form itself. Two header groups
        /// receive the same data, one as plain text and one through the language-aware helpers.
        /// Quarter amounts come from every G50 ter of the same fiscal year.
        /// </summary>
        static Dictionary<string, Ecriture> ValeursG50Ter(Contribuable c, Declaration d,
            IEnumerable<Declaration> memeExercice)
        {
            int annee = Echeances.AnneeFiscale(d.Periode);
            var anneeTexte = annee.ToString(CultureInfo.InvariantCulture);
            var v = new Dictionary<string, Ecriture>
            {
                ["Texte62"] = T(c.Wilaya), ["Texte63"] = T(c.Structure), ["Texte64"] = T(c.Recette),
                ["Texte65"] = T(c.Commune), ["Texte66"] = T(anneeTexte),
                ["Texte57"] = Ge(c, c.Wilaya), ["Texte58"] = T(c.Structure), ["Texte59"] = Ge(c, c.Recette), ["Texte60"] = GeCommune(c), ["Texte61"] = T(anneeTexte),
                ["Texte70"] = T(c.Nom), ["Texte71"] = T(c.Activite), ["Texte72"] = T(c.AdresseActivite),
                ["Texte84"] = GeLieu(c), ["Texte81"] = GeLieu(c)
            };
            // Un caractère par case : NIF en 18 cases, article en 11, code d'activité en 9.
            var nif = Alnum(c.NIF); var art = Alnum(c.NumArticle); var code = Alnum(c.CodeActivite);
            // Remplir draws one centred character per box only while the text is no longer than
            // the box count; longer text falls back to ordinary drawing in the whole zone.
            v["@T_NIF"] = new Ecriture(nif, Alignement.Centre, 18);
            v["@T_ART"] = new Ecriture(art, Alignement.Centre, 11);
            v["@T_CODE"] = new Ecriture(code, Alignement.Centre, 9);
            // Trimestres déjà déclarés de l'exercice, puis la déclaration courante qui l'emporte sur son trimestre.
            var parTrim = new Dictionary<int, Declaration>();
            // Ordering by creation date lets the most recently created declaration win for a
            // quarter; a quarter of 0 or less is ignored.
            foreach (var x in (memeExercice ?? Enumerable.Empty<Declaration>()).Where(x => x.Code == "G50 ter").OrderBy(x => x.DateCreation))
            {
                int tr = Modeles.Trimestre(x.Periode);
                if (tr > 0) parTrim[tr] = x;
            }
            int trimCourant = Modeles.Trimestre(d.Periode);
            // The current declaration is placed last, so it replaces any stored declaration of the
            // same quarter.
            if (trimCourant > 0) parTrim[trimCourant] = d;
            // ChampsTrimestres[trim - 1] expects quarters 1 to 4; a zero salaries or IRG amount
            // leaves its field empty.
            foreach (var (trim, item) in parTrim)
            {
                var (salaires, irg) = Modeles.MontantsG50Ter(item);
                if (salaires != 0) v[ChampsTrimestres[trim - 1].salaires] = N(salaires);
                if (irg != 0) v[ChampsTrimestres[trim - 1].irg] = N(irg);
            }
            return v;
        }

        static Dictionary<string, Ecriture> ValeursG12Bis(Contribuable c, Declaration d)
        {
            // The start-of-activity date is parsed with French conventions, day first.
            var ci = new CultureInfo("fr-FR");
            var v = new Dictionary<string, Ecriture>
            {
                ["@DIW"] = Ge(c, c.Wilaya), ["@STRUCTURE"] = T(c.Structure), ["@RECETTE"] = Ge(c, c.Recette),
                ["@COMMUNE"] = GeCommune(c),
                ["@B_ANNEE"] = T(d.Periode), ["@B_NOM"] = T(c.Nom), ["@B_ACTIVITE"] = T(c.Activite),
                ["@B_DATEDEB"] = T(c.DateDebutActivite), ["@B_ADR_ACT"] = T(c.AdresseActivite), ["@B_ADR_DOM"] = T(c.AdresseDomicile),
                ["@B_NIF"] = T(c.NIF), ["@B_NIN"] = T(c.NIN), ["@B_ART"] = T(c.NumArticle), ["@B_TEL"] = T(c.Telephone),
                ["@P2_LIEU"] = GeLieu(c)
            };

            bool debut = false;
            // The period must be a plain integer year. With period "2024" and a start of
            // 15/03/2024 the range is 15/03/2024 to 31/12/2024 and the new-taxpayer box is ticked.
            // A start in 2023 gives 01/01/2024. A non-numeric period draws no dates and no box.
            if (int.TryParse(d.Periode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var annee))
            {
                var debutPeriode = new DateTime(annee, 1, 1);
                if (DateTime.TryParse(c.DateDebutActivite, ci, DateTimeStyles.None, out var deb) && deb.Year == annee)
                {
                    debutPeriode = deb; debut = true;
                }
                v["@B_DU"] = new Ecriture(debutPeriode.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Alignement.Centre);
                v["@B_AU"] = new Ecriture(new DateTime(annee, 12, 31).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Alignement.Centre);
            }
            if (debut) v["@B_NOUVEAU"] = new Ecriture("X", Alignement.Centre);

            // Case d'exonération de l'exercice.
            string exoB = Exo.CaseFormulaire(c, Echeances.AnneeFiscale(d.Periode)) switch { "ANADE" => "@B_EXO_ANADE", "CNAC" => "@B_EXO_CNAC", "ANGEM" => "@B_EXO_ANGEM", "ARTISANAT" => "@B_EXO_ARTISANAT", "AUTRES" => "@B_EXO_AUTRES", _ => null };
            if (exoB != null) v[exoB] = new Ecriture("X", Alignement.Centre);

            // SAL lines are read by position: headcount (truncated to a whole number), gross
            // salaries, charges, then IRG. With fewer than four lines none are drawn, and zero
            // values stay blank.
            var sal = d.Lignes.Where(x => x.Famille == "SAL").ToList();
            if (sal.Count >= 4)
            {
                if (sal[0].Montant != 0) v["@B_NBSAL"] = T(((long)sal[0].Montant).ToString(CultureInfo.InvariantCulture));
                if (sal[1].Montant != 0) v["@B_SALBRUT"] = N(sal[1].Montant);
                if (sal[2].Montant != 0) v["@B_CHARGES"] = N(sal[2].Montant);
                if (sal[3].Montant != 0) v["@B_IRG"] = N(sal[3].Montant);
            }

            // Trois rangées de détail (réalisé, prévu, complément, IFU) puis la rangée des totaux.
            var ifu = d.Lignes.Where(x => x.Famille == "IFU").Take(3).ToList();
            // Totals for the realised base, exempt part, forecast base, forecast exempt part,
            // complement and IFU, feeding row 3.
            decimal typeB = 0, impB = 0, exoTot = 0, compG = 0, preB = 0, preExoB = 0;
            // Unlike the G12, the row here is the line's position among at most three IFU lines,
            // not its label.
            for (int i = 0; i < ifu.Count; i++)
            {
                var l = ifu[i];
                if (l.Base == 0 && l.Prevu == 0 && l.Montant == 0) continue;
                decimal sousType = l.Base - l.Exonere, sousPre = l.Prevu - l.PrevuExo;
                // The complement is the realised taxable base minus the forecast taxable base,
                // floored at zero. Base 800000 with 100000 exempt and forecast 600000 gives
                // 100000; a larger forecast gives 0.
                decimal sousComp = Math.Max(0, sousType - sousPre);
                v[$"@P2_R{i}_RIMP"] = N(sousType);
                if (l.Exonere != 0) v[$"@P2_R{i}_REXO"] = N(l.Exonere);
                v[$"@P2_R{i}_RGLOB"] = N(l.Base);
                v[$"@P2_R{i}_PIMP"] = N(sousPre);
                if (l.PrevuExo != 0) v[$"@P2_R{i}_PEXO"] = N(l.PrevuExo);
                v[$"@P2_R{i}_PGLOB"] = N(l.Prevu);
                v[$"@P2_R{i}_COMP"] = N(sousComp);
                v[$"@P2_R{i}_IFU"] = N(l.Montant);
                typeB += l.Base; exoTot += l.Exonere; preB += l.Prevu; preExoB += l.PrevuExo;
                compG += sousComp;
                impB += l.Montant;
            }
            // The totals row is also drawn when only d.Total is non-zero, in which case the sums
            // show as zero.
            if (typeB != 0 || preB != 0 || d.Total != 0)
            {
                v["@P2_R3_RIMP"] = N(typeB - exoTot); if (exoTot != 0) v["@P2_R3_REXO"] = N(exoTot); v["@P2_R3_RGLOB"] = N(typeB);
                v["@P2_R3_PIMP"] = N(preB - preExoB); if (preExoB != 0) v["@P2_R3_PEXO"] = N(preExoB); v["@P2_R3_PGLOB"] = N(preB);
                v["@P2_R3_COMP"] = N(compG);
                // As on the G12, the total IFU cell is never below the declaration total.
                v["@P2_R3_IFU"] = N(Math.Max(impB, d.Total));
            }
            if (d.Total != 0) v["@P2_IFU_A_PAYER"] = N(d.Total);
            return v;
        }

        /// <summary>Remplit le PDF officiel. Renvoie les champs introuvables (pour signaler un écart de formulaire).</summary>
        public static List<string> Remplir(string source, string dest, Dictionary<string, Ecriture> valeurs, decimal taillePolice = 10.5m, IDictionary<string, double[]> decalages = null, bool montantsAGauche = true)
        {
            // Collects keys that could not be placed, either because their page does not exist or
            // because they have no anchor, zone or field rectangle.
            var manquants = new List<string>();
            var doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
            PdfAcroForm form = null;
            bool formLu = false;
            // The AcroForm is read lazily and only once; a failure is cached as null, so a PDF
            // without a usable form is still drawn through anchors and zones.
            PdfAcroForm Champs()
            {
                if (!formLu) { formLu = true; try { form = doc.AcroForm; } catch { form = null; } }
                return form;
            }
            double taille = (double)taillePolice;
            bool ar = Loc.Ar;
            // Cases à cocher du paiement absentes du formulaire : on les dessine dans leur zone, en gardant l'alias pour les décalages.
            var alias = new Dictionary<string, string>();
            (double ox, double oy) DecalageDe(string cle, int numPage)
            {
                // Offsets add a page-wide entry stored under "*P1", "*P2"… (1-based) to a per-key
                // entry; a redirected checkbox falls back to the entry under its original name.
                // Arrays shorter than two are ignored. "*P2" = [1, -2] and "@P2_LIEU" = [0.5, 0]
                // give (1.5, -2).
                double ox = 0, oy = 0;
                if (decalages != null)
                {
                    if (decalages.TryGetValue("*P" + (numPage + 1), out var decPage) && decPage != null && decPage.Length >= 2)
                    { ox += decPage[0]; oy += decPage[1]; }
                    if (decalages.TryGetValue(cle, out var decCle) && decCle != null && decCle.Length >= 2)
                    { ox += decCle[0]; oy += decCle[1]; }
                    else if (alias.TryGetValue(cle, out var origine) && decalages.TryGetValue(origine, out var decOrig) && decOrig != null && decOrig.Length >= 2)
                    { ox += decOrig[0]; oy += decOrig[1]; }
                }
                return (ox, oy);
            }
            // A tick whose AcroForm field exists stays under its field name; otherwise it moves to
            // the drawn zone and the alias remembers the original key.
            foreach (var (modele, annexe) in new[] { (CaseIntegral, "@P2_PAY_CASE_INTEGRAL"), (CaseFractionne, "@P2_PAY_CASE_FRAC") })
            {
                if (!valeurs.TryGetValue(modele, out var coche)) continue;
                bool officiel = false;
                // Any exception while looking up the field counts as the field being absent.
                try { officiel = Champs()?.Fields[modele] != null; } catch { }
                if (officiel) continue;
                // The map is copied before being changed, so the caller's dictionary is left
                // untouched.
                valeurs = new Dictionary<string, Ecriture>(valeurs);
                valeurs.Remove(modele);
                valeurs[annexe] = coche;
                alias[annexe] = modele;
            }

            // Keys are grouped by page index; a page beyond the document's page count sends all of
            // its keys to the missing list.
            foreach (var grp in valeurs.GroupBy(kv => PageDe(kv.Key)))
            {
                if (grp.Key >= doc.Pages.Count) { manquants.AddRange(grp.Select(kv => kv.Key)); continue; }
                var page = doc.Pages[grp.Key];
                // Positions are flipped with the page's real height, not with HautPage.
                double haut = page.MediaBox.Height;
                // One drawing context per page, disposed at the end of that page's group.
                using var gfx = XGraphics.FromPdfPage(page);

                // Les tableaux d'une page partagent une taille commune : la plus petite nécessaire, jamais sous le minimum.
                double taillePage = Math.Min(taille, 9.0);
                // First pass: each non-empty table cell with a zone steps down from min(size, 9)
                // by 0.5 until it fits the width minus 4 or reaches 6.5. The page size is the
                // smallest result; with size 10.5, the search starts at 9.
                foreach (var kv in grp.Where(k => EstTableau(k.Key) && !string.IsNullOrWhiteSpace(k.Value.Valeur)))
                {
                    if (!Zones.TryGetValue(kv.Key, out var z)) continue;
                    double tc = Math.Min(taille, 9.0);
                    while (tc > TailleMiniTableau && gfx.MeasureString(kv.Value.Valeur, new XFont("Arial", tc)).Width > z.x2 - z.x1 - 4) tc -= 0.5;
                    taillePage = Math.Min(taillePage, tc);
                }
                foreach (var kv in grp)
                {
                    var texte = kv.Value.Valeur;
                    if (string.IsNullOrWhiteSpace(texte)) continue;
                    // Text is transformed by Arabe.Visuel before any measuring or drawing.
                    texte = Arabe.Visuel(texte);
                    var dec = DecalageDe(kv.Key, grp.Key);
                    double dx = dec.ox, dy = dec.oy;
                    // Champs à point d'ancrage : alignés à gauche, ou à droite en version arabe.
                    if (PointDe(kv.Key, out var pt))
                    {
                        // Anchored text uses the requested size with no fitting; Arabic anchors
                        // end at the point, all others start there.
                        bool ancreArabe = ar && PointsAr.ContainsKey(kv.Key);
                        gfx.DrawString(texte, new XFont("Arial", taille), XBrushes.Black, new XPoint(pt.x + dx, haut - pt.y + dy),
                            ancreArabe ? XStringFormats.BaseLineRight : XStringFormats.BaseLineLeft);
                        continue;
                    }
                    double x1, y1, x2, y2;
                    // A zone takes priority over an AcroForm field of the same name.
                    if (ZoneDe(kv.Key, out var z)) { x1 = z.x1; y1 = z.y1; x2 = z.x2; y2 = z.y2; }
                    else
                    {
                        // Without a zone, the field's widget rectangle is used; a field absent
                        // from the form, or without a rectangle, is reported missing.
                        var champ = Champs()?.Fields[kv.Key];
                        var rect = champ == null ? null : TrouverRect(champ);
                        if (rect == null) { manquants.Add(kv.Key); continue; }
                        x1 = rect.X1; y1 = rect.Y1; x2 = rect.X2; y2 = rect.Y2;
                    }
                    double h = y2 - y1;

                    // Texte découpé en cases : un caractère centré par case.
                    if (kv.Value.Cases > 0 && texte.Length <= kv.Value.Cases)
                    {
                        // Box width for @T_NIF is 176.3 / 18 ≈ 9.79, and with a zone 23.2 high the
                        // size is min(10.5, 10, 22.2) = 10; character i is centred at x1 + cw × (i
                        // + 0.5).
                        double cw = (x2 - x1) / kv.Value.Cases;
                        double tf = Math.Min(Math.Min(taille, 10), Math.Max(6, h - 1));
                        var fontAlnum = new XFont("Arial", tf);
                        // Approximate vertical centring: for h = 23.2 and size 10, the baseline
                        // sits at y1 + (13.2 / 2 + 2.2) = y1 + 8.8, and never closer than 1.5 to
                        // the bottom.
                        double by = y1 + Math.Max(1.5, (h - tf) / 2 + tf * 0.22);
                        for (int i = 0; i < texte.Length; i++)
                            gfx.DrawString(texte[i].ToString(), fontAlnum, XBrushes.Black,
                                new XPoint(x1 + cw * (i + 0.5) + dx, haut - by + dy), XStringFormats.BaseLineCenter);
                        continue;
                    }

                    // Les tableaux prennent la taille commune de la page.
                    bool tab = EstTableau(kv.Key);
                    // The size is capped at the zone height minus one, but is never below 6. With
                    // h = 13.2 and size 10.5 this gives 10.5, while table cells start from the
                    // shared page size.
                    double tf2 = Math.Min(tab ? taillePage : taille, Math.Max(6, h - 1));
                    var font = new XFont("Arial", tf2);
                    // For tables the floor equals the starting size, so the loop below never
                    // shrinks them further; other zones may shrink down to 5.
                    double marge = tab ? tf2 : 5;
                    // Réduction de la police tant que le texte déborde de la zone.
                    while (tf2 > marge && gfx.MeasureString(texte, font).Width > x2 - x1 - 4)
                    { tf2 -= 0.5; font = new XFont("Arial", tf2); }

                    double baseY = y1 + Math.Max(1.5, (h - tf2) / 2 + tf2 * 0.22);
                    // Right-aligned amounts become left-aligned when montantsAGauche is set
                    // outside Arabic mode; afterwards, Arabic flips left-aligned text to the
                    // right, and centred text is never changed.
                    var align = (kv.Value.Align == Alignement.Droite && montantsAGauche && !ar) ? Alignement.Gauche : kv.Value.Align;
                    // Arabe : le texte aligné à gauche passe à droite.
                    if (ar && align == Alignement.Gauche) align = Alignement.Droite;
                    // Right-aligned text ends 3 points inside the right edge; left-aligned text
                    // starts 2 points inside the left edge.
                    double tx = align == Alignement.Droite ? x2 - 3 : align == Alignement.Centre ? (x1 + x2) / 2 : x1 + 2;
                    var fmt = align == Alignement.Droite ? XStringFormats.BaseLineRight
                              : align == Alignement.Centre ? XStringFormats.BaseLineCenter : XStringFormats.BaseLineLeft;
                    var pos = new XPoint(tx + dx, haut - baseY + dy);
                    double lw = gfx.MeasureString(texte, font).Width, lm = x2 - x1 - 4;
                    // If the text is still too wide after shrinking, it is squeezed horizontally,
                    // never below half width: a width of 120 against 90 available gives 0.75.
                    double ech = lw > lm && lm > 0 ? Math.Max(0.5, lm / lw) : 1;
                    if (ech < 1)
                    {
                        var etat = gfx.Save();
                        // Scaling around pos.X keeps the anchor fixed; Save and Restore confine
                        // the transform to this one string.
                        gfx.TranslateTransform(pos.X, 0); gfx.ScaleTransform(ech, 1); gfx.TranslateTransform(-pos.X, 0);
                        gfx.DrawString(texte, font, XBrushes.Black, pos, fmt);
                        gfx.Restore(etat);
                    }
                    else gfx.DrawString(texte, font, XBrushes.Black, pos, fmt);
                }
            }

            // Version d'essai : filigrane sur toutes les pages.
            if (Licence.Statut == StatutLicence.Essai) AjouterFiligraneEssai(doc);
            // The trial watermark is added just before saving, based on the licence status.
            doc.Save(dest);
            // An empty list means every key was placed.
            return manquants;
        }

        /// <summary>Filigrane diagonal « VERSION D'ESSAI » au centre de chaque page.</summary>
        static void AjouterFiligraneEssai(PdfDocument doc)
        {
            // The Arabic label goes through Arabe.Visuel like all other drawn text.
            string texte = Loc.Ar ? Arabe.Visuel("نسخة تجريبية") : "VERSION D'ESSAI";
            string marque = "DigiFiscal — editeur.example";
            foreach (var page in doc.Pages)
            {
                double lg = page.MediaBox.Width, ht = page.MediaBox.Height;
                // Scales with the page: the smaller side × 0.11, i.e. 65.45 for a page 595 wide.
                double taille = Math.Min(lg, ht) * 0.11;
                using var gfx = XGraphics.FromPdfPage(page);
                // Alpha 60 out of 255 keeps the red watermark translucent over the form.
                var rose = new XSolidBrush(XColor.FromArgb(60, 220, 38, 38));
                // The origin moves to the page centre and is rotated by −45°, and the second line
                // is drawn 0.8 × size below the first.
                gfx.TranslateTransform(lg / 2, ht / 2);
                gfx.RotateTransform(-45);
                gfx.DrawString(texte, new XFont("Arial", taille, XFontStyleEx.Bold), rose, new XPoint(0, 0), XStringFormats.Center);
                gfx.DrawString(marque, new XFont("Arial", taille * 0.38, XFontStyleEx.Bold), rose, new XPoint(0, taille * 0.8), XStringFormats.Center);
            }
        }

        /// <summary>Rectangle de l'annotation widget d'un champ (champ direct ou premier kid).</summary>
        static PdfRectangle TrouverRect(PdfAcroField champ)
        {
            // A field's own /Rect is used first; otherwise the first kid that has one, following
            // indirect references; null when none does.
            if (champ.Elements.ContainsKey("/Rect"))
                return champ.Elements.GetRectangle("/Rect");
            var kidsItem = champ.Elements["/Kids"];
            if (kidsItem is PdfReference kr) kidsItem = kr.Value;
            if (kidsItem is PdfArray arr)
                foreach (var kid in arr.Elements)
                {
                    var kidItem = kid is PdfReference r ? r.Value : kid;
                    if (kidItem is PdfDictionary dicArr && dicArr.Elements.ContainsKey("/Rect"))
                        return dicArr.Elements.GetRectangle("/Rect");
                }
            return null;
        }

        #endregion
    }
}
