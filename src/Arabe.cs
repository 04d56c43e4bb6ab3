using System.Text;

namespace DeclarationDGI;

/// <summary>
/// Texte arabe prêt à dessiner par PDFsharp, qui pose les glyphes de gauche à droite sans mise en
/// forme : lettres sous leur forme contextuelle (isolée, finale, initiale, médiane ; ligatures
/// lam-alif), chaque segment arabe en ordre visuel, chiffres et latin dans leur ordre de lecture.
/// </summary>
public static class Arabe
{
    /// <summary>
    /// Forms of each letter from U+0621 to U+064A in Arabic Presentation Forms-B, which lists them
    /// in the same order from U+FE80: 1 = hamza (joins nothing), 2 = isolated and final (joins the
    /// preceding letter only), 4 = isolated, final, initial and medial, 0 = not in that block.
    /// </summary>
    private const string NbFormes = "122224242444442222444444440000004444444224";
    private static readonly int[] Premiere = new int[NbFormes.Length];
    private const char Lam = '\u0644', Tatwil = '\u0640';
    /// <summary>Alif madda, hamza above, hamza below, plain: their lam-alif ligatures start at U+FEF5.</summary>
    private const string Alifs = "\u0622\u0623\u0625\u0627";

    static Arabe()
    {
        for (int i = 0, forme = 0xFE80; i < NbFormes.Length; forme += NbFormes[i++] - '0') Premiere[i] = forme;
    }

    private static int Formes(char c) => c is >= '\u0621' and <= '\u064A' ? NbFormes[c - '\u0621'] - '0' : 0;
    private static bool Transparent(char c) => c is >= '\u064B' and <= '\u065F' or '\u0670';
    /// <summary>Joins the letter that follows it (dual-joining letter or tatweel).</summary>
    private static bool LieSuivante(char c) => Formes(c) == 4 || c == Tatwil;
    /// <summary>Joins the letter before it.</summary>
    private static bool LiePrecedente(char c) => Formes(c) >= 2 || c == Tatwil;
    private static bool EstArabe(char c) => c is >= '\u0600' and <= '\u06FF' or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    /// <summary>Forme visuelle d'un texte ; un texte sans lettre arabe revient inchangé.</summary>
    public static string Visuel(string s)
    {
        if (string.IsNullOrEmpty(s) || !s.Any(c => Formes(c) > 0)) return s;
        return Ordonner(Former(s));
    }

    /// <summary>Contextual forms, in logical order.</summary>
    private static string Former(string s)
    {
        // Neighbouring letters, skipping the vowel marks.
        char Voisin(int i, int pas)
        {
            for (i += pas; i >= 0 && i < s.Length; i += pas) if (!Transparent(s[i])) return s[i];
            return '\0';
        }
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            int n = Formes(c);
            if (n == 0) { sb.Append(c); continue; }
            bool avant = n >= 2 && LieSuivante(Voisin(i, -1));
            int alif = c == Lam && i + 1 < s.Length ? Alifs.IndexOf(s[i + 1]) : -1;
            if (alif >= 0) { sb.Append((char)(0xFEF5 + 2 * alif + (avant ? 1 : 0))); i++; continue; }
            bool apres = n == 4 && LiePrecedente(Voisin(i, 1));
            int forme = avant && apres ? 3 : avant ? 1 : apres ? 2 : 0;
            sb.Append((char)(Premiere[c - '\u0621'] + forme));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Right-to-left line in visual order: runs reversed, each Arabic run reversed (brackets
    /// mirrored), each run of digits and Latin (with the spaces and signs inside it) kept as read.
    /// </summary>
    private static string Ordonner(string s)
    {
        var gauche = new bool[s.Length];
        for (int i = 0, dernier = -1; i < s.Length; i++)
        {
            if (char.IsDigit(s[i]) || char.IsLetter(s[i]) && !EstArabe(s[i]))
            {
                // The neutrals between two left-to-right characters belong to their run.
                for (int j = dernier < 0 ? i : dernier + 1; j <= i; j++) gauche[j] = true;
                dernier = i;
            }
            else if (EstArabe(s[i])) dernier = -1;
        }
        var sb = new StringBuilder(s.Length);
        for (int fin = s.Length; fin > 0;)
        {
            int debut = fin - 1;
            while (debut > 0 && gauche[debut - 1] == gauche[fin - 1]) debut--;
            if (gauche[fin - 1]) sb.Append(s, debut, fin - debut);
            else for (int i = fin - 1; i >= debut; i--) sb.Append(s[i] switch { '(' => ')', ')' => '(', '[' => ']', ']' => '[', '«' => '»', '»' => '«', _ => s[i] });
            fin = debut;
        }
        return sb.ToString();
    }
}
