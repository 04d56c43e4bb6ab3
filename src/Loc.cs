/*
 * Translates French interface text into Arabic at run time when the Arabic setting is on, and
 * pushes those translations into WinForms control trees. The static constructor splits the pair
 * table into an exact-match dictionary and a list of regex templates, sorted so the templates with
 * the most fixed text are tried first. T is the single entry point: in French it returns its
 * input, and in Arabic it caches the result of Calcul, which breaks composite labels into pieces
 * and translates each piece through T again. Appliquer translates a control and its descendants,
 * and hooks events once per object so later children, text changes, list items and grid cells are
 * translated too. Charger or Definir set the language, and both clear the cache.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DeclarationDGI;

/// <summary>
/// Traduction à la volée de l'interface (arabe) — dictionnaire de phrases, le français reste la source du
/// texte, l'arabe est appliqué sur chargement des écrans et surveillé ensuite via ControlAdded
/// (Traduire() est idempotent).
/// </summary>
public static class Loc
{
    /// <summary>
    /// True when Arabic is active. Only Charger and Definir change it, and while it is false, T and
    /// Appliquer do nothing.
    /// </summary>
    public static bool Ar { get; private set; }
    /// <summary>
    /// Maps each source string to its computed translation. Entries are only added while Ar is
    /// true, and the cache is emptied whenever the language is set.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _cache = new();
    /// <summary>Correspondance EXACTE fr→ar (libellés sans paramètre). Les variantes avec montants
    /// (« IFU estimé : 18 000 DA »…) passent par les MODÈLES ci-dessous.</summary>
    private static readonly Dictionary<string, string> Exact = new();
    /// <summary>Modèles regex compilés à partir des libellés à paramètres ({0}, {1}…), les plus précis
    /// (le plus de texte fixe) en premier.</summary>
    private static readonly List<(Regex Re, string Mod)> Modeles = new();
    /// <summary>
    /// Matches "month year" strings. The pattern is built in the static constructor from the names
    /// in Echeances.Mois, which is why the field is nullable.
    /// </summary>
    private static Regex? _moisRe;
    /// <summary>
    /// Tried in this order by Calcul. A label is split on the first separator whose pieces produce
    /// at least one change.
    /// </summary>
    private static readonly string[] Separateurs = { " — ", " · " };

    public const bool MiroirFenetre = true;
    /// <summary>
    /// Records controls and drop-downs that already have handlers attached. Keys are held weakly,
    /// so this record does not keep disposed controls alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> _vus = new();

    /// <summary>
    /// The language preference file, "langue.txt", lives in a "DeclarationDGI" folder under the
    /// user's roaming application data.
    /// </summary>
    private static string Fichier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeclarationDGI", "langue.txt");

    /// <summary>
    /// Static field initializers run before this body whatever their place in the class, so Paires
    /// is already filled when the loop reads it.
    /// </summary>
    static Loc()
    {
        // Fixes is the count of literal characters in each template. Its only use is the sort at
        // the end of the constructor.
        var modeles = new List<(Regex Re, string Mod, int Fixes)>();
        // When the same French text appears twice, the later pair overwrites the earlier one in
        // Exact. Duplicate templates both stay in the list.
        foreach (var (fr, ar) in Paires)
        {
            // Any French text containing '{' becomes a template, even one with no valid
            // placeholder. In that case every character is escaped and the regex matches only the
            // literal text.
            if (!fr.Contains('{')) { Exact[fr] = ar; continue; }
            // The pattern is anchored at both ends, so a template must cover the whole label and
            // cannot match a substring.
            var motif = new StringBuilder("^");
            int fixes = 0;
            for (int i = 0; i < fr.Length; i++)
            {
                // A placeholder is recognised only as '{', one digit, then '}'. Text such as
                // "{10}" or a lone brace is kept as literal characters, and each of those
                // characters counts toward Fixes.
                if (fr[i] == '{' && i + 2 < fr.Length && char.IsDigit(fr[i + 1]) && fr[i + 2] == '}')
                {
                    // Each placeholder becomes a lazy named group "g" + digit that needs at least
                    // one character. For example, "IFU estimé : {0} DA" gives ^IFU\ estimé\ :\
                    // (?<g0>.+?)\ DA$. One glued to a letter ("T{0}", "v{0}") starts with a digit,
                    // so a name such as "Tassili Travaux" is no quarter.
                    motif.Append("(?<g").Append(fr[i + 1]).Append(i > 0 && char.IsLetter(fr[i - 1]) ? @">\d.*?)" : ">.+?)");
                    // Skips the digit and the closing brace. The loop's own increment then moves
                    // past the whole three-character placeholder.
                    i += 2;
                }
                else
                {
                    // Every literal character is escaped one at a time. Spaces, parentheses, '/',
                    // '%' and '?' in French labels therefore match themselves and never act as
                    // regex syntax.
                    motif.Append(Regex.Escape(fr[i].ToString()));
                    fixes++;
                }
            }
            // The closing anchor makes the final lazy group extend to the end of the string. For
            // "{0} : {1}" applied to "A : B : C", g0 takes the shortest part "A" and g1 takes "B :
            // C".
            motif.Append('$');
            // Singleline lets '.' inside a group match a newline. CultureInvariant keeps matching
            // independent of the current culture.
            modeles.Add((new Regex(motif.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant), ar, fixes));
        }
        // LINQ ordering is stable, so templates with equal Fixes keep their order in Paires. For
        // example, "IRG/salaires T{0} {1}" has more fixed text than "T{0} {1}", so it is tried
        // first, while the generic "{0} : {1}" (3 fixed characters) comes near the end.
        foreach (var m in modeles.OrderByDescending(x => x.Fixes)) Modeles.Add((m.Re, m.Mod));
        // Builds an alternation of the month names followed by a space and a four-digit year,
        // anchored at both ends. Calcul uses it only after every template has failed.
        _moisRe = new Regex("^(" + string.Join("|", Echeances.Mois) + ") (\\d{4})$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Call this before the first T or Appliquer. A missing file, an unreadable file or any content
    /// other than "ar" (ignoring case and surrounding whitespace) leaves the interface in French.
    /// </summary>
    public static void Charger()
    {
        try { Ar = File.Exists(Fichier) && File.ReadAllText(Fichier).Trim().Equals("ar", StringComparison.OrdinalIgnoreCase); }
        catch { Ar = false; }
        // Drops translations computed under the previous setting.
        _cache.Clear();
    }

    /// <summary>
    /// Changes the language for the running process and stores it for the next start. Controls
    /// already translated are not switched back; only later T and Appliquer calls see the new
    /// value.
    /// </summary>
    public static void Definir(bool ar)
    {
        Ar = ar;
        _cache.Clear();
        // Creates the folder if needed and writes "ar" or "fr". Any I/O failure is swallowed, so
        // the choice only lasts for this session.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!); File.WriteAllText(Fichier, ar ? "ar" : "fr"); }
        catch { /* langue non persistée : non bloquant */ }
    }

    /// <summary>Traduit un texte (identité en français).</summary>
    public static string T(string? s)
    {
        // Returns the input unchanged, null included, when the interface is French or the text is
        // empty, so callers can wrap every string in T without testing the language.
        if (!Ar || string.IsNullOrEmpty(s)) return s!;
        // Calcul calls T on the pieces it splits off, so each piece gets its own cache entry and
        // is reused by later labels containing it.
        return _cache.GetOrAdd(s, Calcul);
    }

    /// Caractères neutres autour d'un libellé (puces, flèches, espaces…) : recherche par la forme dépouillée.
    private static bool Bord(char c) => char.IsWhiteSpace(c) || char.IsSurrogate(c) || "•▸▶▼◀←→↻⚠✓+▦⚙▾\uFE0F\u200F\u200E".IndexOf(c) >= 0;
    /// Les flèches autour d'un libellé traduit sont inversées pour garder leur direction en lecture arabe.
    private static string Miroir(string s)
    {
        // Each character is copied, and only the listed arrow characters are swapped. '◂' has no
        // entry in the table, so a second pass leaves it as it is.
        var o = new StringBuilder(s.Length);
        foreach (char c in s)
            o.Append(c switch { '→' => '←', '←' => '→', '▶' => '◀', '◀' => '▶', '▸' => '◂', _ => c });
        return o.ToString();
    }

    /// <summary>
    /// Tries its strategies in a fixed order and returns the first one that changes something. When
    /// none applies, the original string is returned, which T then caches as its own translation.
    /// </summary>
    private static string Calcul(string s)
    {
        // A whole-string match wins over every split. A label with arrows or a separator that has
        // its own entry, such as "Ouvrir le dossier →", is taken from the table as is.
        if (Exact.TryGetValue(s, out string? ar)) return ar;
        // Libellé avec ponctuation/espaces autour : traduction du bloc seul, bords repris (flèches inversées).
        int a = 0, b = s.Length;
        while (a < b && Bord(s[a])) a++;
        while (b > a && Bord(s[b - 1])) b--;
        // The string consists only of border characters, such as a lone bullet or whitespace, so
        // there is nothing to translate.
        if (a == b) return s;
        // For "  Paiements  →", a is 2 and b stops before "  →". The core "Paiements" is
        // translated and the suffix is mirrored to "  ←". The result is the Arabic word followed
        // by "  ←".
        if (a > 0 || b < s.Length)
        {
            // The core goes through T, so it benefits from the cache and from every later
            // strategy, such as templates.
            string core = s[a..b], traduit = T(core);
            // When the core is unchanged, the original string is returned untouched, including its
            // arrows, so arrows are only mirrored on text that was actually translated.
            return (traduit == core) ? s : Miroir(s[..a]) + traduit + Miroir(s[b..]);
        }
        // Border stripping has already run, so a trailing carriage return on a line is handled
        // when T strips that line's borders.
        if (s.Contains('\n')) // ligne par ligne
        {
            var lignes = s.Split('\n');
            // Each line is translated independently, and a line with no translation stays French.
            var traduites = lignes.Select(T).ToArray();
            // Returns s itself when no line changed, so callers comparing the result with the
            // input see no change.
            return traduites.SequenceEqual(lignes) ? s : string.Join("\n", traduites);
        }
        foreach (var sep in Separateurs)
            if (s.Contains(sep))
            {
                // With " — " on "Paiements — Notifications", each side is found in Exact and the
                // sides are joined with the same separator. On a label such as "Nouveau mot de
                // passe — x", no piece changes, so the code goes on to the next separator and then
                // to the templates.
                var parties = s.Split(sep);
                var trad = parties.Select(T).ToArray();
                // A single changed piece is enough, and unchanged pieces stay French in the joined
                // result.
                if (!trad.SequenceEqual(parties)) return string.Join(sep, trad);
            }
        foreach (var (re, mod) in Modeles)
        {
            // Modeles is already sorted with the most specific template first, so the first
            // successful match is used.
            var m = re.Match(s);
            // Each {n} in the Arabic template is replaced by T of the matching captured group, so
            // captured values are translated too. For "T2 2024" against "T{0} {1}", g0 is "2" and
            // g1 is "2024", and both come back unchanged. A placeholder with no matching group is
            // left as written.
            if (m.Success) return Regex.Replace(mod, @"\{(\d)\}", x => { var g = m.Groups["g" + x.Groups[1].Value]; return g.Success ? T(g.Value) : x.Value; });
        }
        // Reached only after every template has failed. The null-forgiving operator relies on the
        // static constructor having built the regex.
        var moisAnnee = _moisRe!.Match(s);
        // The month name must also have an entry in Exact. When it does, a string such as "<month>
        // 2025" becomes the Arabic month, a space, then the unchanged year.
        if (moisAnnee.Success && Exact.TryGetValue(moisAnnee.Groups[1].Value, out string? moisAr)) return moisAr + " " + moisAnnee.Groups[2].Value;
        return s;
    }

    /// <summary>MessageBox avec les textes traduits et lecture RTL en arabe.</summary>
    public static DialogResult Box(string texte, string titre = "",
        MessageBoxButtons boutons = MessageBoxButtons.OK, MessageBoxIcon icone = MessageBoxIcon.None)
        => MessageBox.Show(T(texte), T(titre), boutons, icone, MessageBoxDefaultButton.Button1,
            Ar ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : 0);

    /// <summary>
    /// Only these control types have their Text translated. Other controls, such as text boxes,
    /// keep their content, which is user data.
    /// </summary>
    private static bool Traduisible(Control c) => c is Label or ButtonBase or GroupBox or Form or TabPage;
    private static void Traduire(Control c)
    {
        // Placeholders are translated on every TextBox, even though TextBox is not in Traduisible.
        // The property is only written when the translation differs.
        if (c is TextBox tbp && !string.IsNullOrEmpty(tbp.PlaceholderText)) { string tp = T(tbp.PlaceholderText); if (tp != tbp.PlaceholderText) tbp.PlaceholderText = tp; }
        if (!Traduisible(c) || string.IsNullOrEmpty(c.Text)) return;
        string t = T(c.Text);
        // Writing only on a real change keeps the TextChanged handler from re-entering forever.
        // After the write, T on the Arabic text normally returns it unchanged, so the handler
        // stops there.
        if (t != c.Text) c.Text = t;
    }

    /// <summary>
    /// Translates a menu or tool strip item, its tooltip and its submenu tree. A null item, which
    /// can arrive from ItemAdded, is ignored.
    /// </summary>
    private static void TraduireItem(ToolStripItem? it)
    {
        if (it is null) return;
        // Each property is compared before it is written, so calling this again on an already
        // translated item only sets what has changed.
        if (!string.IsNullOrEmpty(it.Text)) { string t = T(it.Text); if (t != it.Text) it.Text = t; }
        if (!string.IsNullOrEmpty(it.ToolTipText)) { string tt = T(it.ToolTipText); if (tt != it.ToolTipText) it.ToolTipText = tt; }
        if (it is ToolStripDropDownItem dd)
        {
            // Existing submenu items are translated on every call. Handlers are attached only the
            // first time a drop-down is marked, so repeated calls never stack ItemAdded handlers.
            foreach (ToolStripItem sous in dd.DropDownItems) TraduireItem(sous);
            // Sous-menu en RTL, éléments ajoutés plus tard traduits aussi.
            if (Marquer(dd.DropDown)) { dd.DropDown.RightToLeft = RightToLeft.Yes; dd.DropDown.ItemAdded += (_, e) => TraduireItem(e.Item); }
        }
        // Contrôle hébergé dans une barre d'outils.
        if (it is ToolStripControlHost h && h.Control is not null && it is not ToolStripDropDownItem) Appliquer(h.Control);
    }
    /// <summary>Marque un objet déjà surveillé (faux s'il l'était déjà).</summary>
    private static bool Marquer(object o) { if (_vus.TryGetValue(o, out _)) return false; _vus.Add(o, o); return true; }

    /// <summary>Traduit le contrôle et toute sa descendance (une seule passe + surveillance des ajouts).</summary>
    public static void Appliquer(Control c)
    {
        // Disposed controls are skipped so no handlers are attached to them. With French active,
        // the whole method does nothing, including attaching events.
        if (!Ar || c is null || c.IsDisposed) return;
        // The control's own text is translated on every call, even when it was already marked.
        // Calling Appliquer again on a form therefore picks up texts set since the first pass.
        Traduire(c);
        // The code below attaches event handlers and runs only the first time a control is seen.
        // This keeps repeated Appliquer calls from multiplying handlers.
        if (Marquer(c))
        {
            // A child added later is processed with its whole subtree, as if Appliquer had been
            // called on it directly.
            c.ControlAdded += (_, e) => Appliquer(e.Control);
            // Catches texts assigned from code after the first pass. The sender is the control
            // itself, so the handler casts it back.
            if (Traduisible(c)) c.TextChanged += (s, _) => Traduire((Control)s!);
            switch (c)
            {
                case ComboBox cb when cb.DropDownStyle == ComboBoxStyle.DropDownList:
                    // Seul l'AFFICHAGE est traduit : les valeurs des listes restent françaises.
                    cb.FormattingEnabled = true;
                    // Only the displayed string is swapped, in the Format event. SelectedItem and
                    // the item values stay in French, so code comparing them keeps working.
                    cb.Format += (_, e) => { if ((e.Value as string ?? e.Value?.ToString()) is { } fs) e.Value = T(fs); };
                    break;
                case DataGridView g:
                    // En-têtes de colonnes : existantes + ajoutées plus tard ; cellules texte au formatage.
                    foreach (DataGridViewColumn col in g.Columns) col.HeaderText = T(col.HeaderText);
                    // Column headers added after this point are translated as they are added.
                    // Headers present now were handled by the loop just above.
                    g.ColumnAdded += (_, e) => e.Column.HeaderText = T(e.Column.HeaderText);
                    g.CellFormatting += (_, e) => {
                        // Only non-empty string cell values are changed. FormattingApplied is set
                        // only when the value really changed, so the grid's own formatting still
                        // applies otherwise.
                        if (e.Value is string cv && cv.Length > 0) { string t = Loc.T(cv); if (t != cv) { e.Value = t; e.FormattingApplied = true; } } };
                    break;
                case ListView lv:
                    // Only the columns that exist at this first pass are translated; no handler is
                    // attached for columns added later.
                    foreach (ColumnHeader ch in lv.Columns) ch.Text = T(ch.Text);
                    break;
                case ToolStrip bar:
                    // The bar is set to right-to-left layout. MenuStrip and StatusStrip derive
                    // from ToolStrip, so menus and status bars land in this case too.
                    bar.RightToLeft = RightToLeft.Yes;
                    foreach (ToolStripItem it in bar.Items) TraduireItem(it);
                    // Items added to the bar later go through TraduireItem, which also marks their
                    // drop-downs and attaches handlers for those.
                    bar.ItemAdded += (_, e) => TraduireItem(e.Item);
                    break;
            }
        }
        // Recurses on every call, whether or not the control was already marked. Handlers are
        // still attached only once thanks to Marquer.
        foreach (Control enfant in c.Controls) Appliquer(enfant);
    }

    /// <summary>Paires fr→ar : sans paramètre → Exact, avec {0}, {1}… → Modeles.</summary>
    private static readonly (string, string)[] Paires =
    {
        ("Vue générale", "نظرة عامة"),
        ("Mes sociétés", "شركاتي"),
        ("Déclarations", "التصريحات"),
        ("Paiements", "المدفوعات"),
        ("Échéances", "الآجال"),
        ("Documents", "الوثائق"),
        ("Simulateurs", "المحاكيات"),
        ("Paramètres", "الإعدادات"),
        ("ESPACE DE TRAVAIL", "فضاء العمل"),
        ("Licence…", "الترخيص…"),
        ("Licence DigiFiscal", "ترخيص DigiFiscal"),
        ("DigiFiscal — Licence", "DigiFiscal — الترخيص"),
        ("Édition Pro", "إصدار Pro"),
        ("Édition Basic", "إصدار Basic"),
        ("Période d'essai", "فترة تجريبية"),
        ("Essai terminé", "انتهت الفترة التجريبية"),
        ("✔  Édition Pro", "✔  إصدار Pro"),
        ("Essai terminé — Activer", "انتهت التجربة — فعّل"),
        ("Essai : {0} j restants", "تجربة: {0} يوم متبقٍّ"),
        ("Cliquer pour ouvrir la fenêtre Licence", "انقر لفتح نافذة الترخيص"),
        ("Identifiant de ce poste (à communiquer à ZENTATIX)", "معرّف هذا الجهاز (يُرسَل إلى ZENTATIX)"),
        ("Titulaire de la licence (nom ou société — utilisé pour l'activation en ligne)", "صاحب الترخيص (الاسم أو الشركة — يُستعمل للتفعيل عبر الإنترنت)"),
        ("Clé d'activation ou code de prolongation d'essai", "مفتاح التفعيل أو رمز تمديد الفترة التجريبية"),
        ("Copier", "نسخ"),
        ("Copié ✔", "تم النسخ ✔"),
        ("Activer", "تفعيل"),
        ("Activer en ligne", "التفعيل عبر الإنترنت"),
        ("Vérifier en ligne", "التحقق عبر الإنترنت"),
        ("Acheter une licence", "شراء ترخيص"),
        ("Sociétés", "الشركات"),
        ("1 société", "شركة واحدة"),
        ("Illimitées", "غير محدودة"),
        ("Régimes fiscaux", "الأنظمة الجبائية"),
        ("IFU (forfaitaire) et auto-entrepreneur", "IFU (الجزافي) والمقاول الذاتي"),
        ("Tous : réel, réel simplifié, IFU, auto-entrepreneur", "الكل: الحقيقي، الحقيقي المبسّط، IFU، المقاول الذاتي"),
        ("Essai", "تجربة"),
        ("Prix", "السعر"),
        ("3 500 DA", "3500 دج"),
        ("8 500 DA", "8500 دج"),
        ("Contact :", "للتواصل :"),
        ("7 jours avec toutes les fonctions Pro, sans carte ni engagement. Prolongeable 3 × 7 jours sur demande.", "7 أيام بجميع ميزات Pro، دون بطاقة ولا التزام. قابلة للتمديد 3 × 7 أيام عند الطلب."),
        ("Sociétés illimitées, tous les régimes (réel, réel simplifié, IFU, auto-entrepreneur).", "شركات غير محدودة وجميع الأنظمة (الحقيقي، الحقيقي المبسّط، IFU، المقاول الذاتي)."),
        ("Une société, régimes IFU et auto-entrepreneur. Pour passer à l'édition Pro, demandez une clé Pro à ZENTATIX.", "شركة واحدة، نظاما IFU والمقاول الذاتي. للانتقال إلى إصدار Pro اطلب مفتاح Pro من ZENTATIX."),
        ("Essai avec toutes les fonctions Pro : {0} jour(s) restant(s) — prolongations utilisées : {1}/{2}.", "تجربة بجميع ميزات Pro: متبقّي {0} يوم — التمديدات المستعملة: {1}/{2}."),
        ("L'horloge du poste semble avoir été reculée : activez une licence pour continuer.", "يبدو أن ساعة الجهاز قد أُرجعت إلى الوراء: فعّل ترخيصًا للمتابعة."),
        ("Votre période d'essai est terminée. Vous pouvez consulter vos données et faire des sauvegardes ; la création de déclarations et de PDF nécessite une licence.", "انتهت فترتكم التجريبية. يمكنكم الاطلاع على بياناتكم وإجراء النسخ الاحتياطي؛ أما إنشاء التصريحات وملفات PDF فيتطلب ترخيصًا."),
        ("Saisissez une clé d'activation ou un code de prolongation.", "أدخل مفتاح التفعيل أو رمز التمديد."),
        ("Licence Pro activée : toutes les fonctionnalités sont disponibles. Merci !", "تم تفعيل ترخيص Pro: جميع الميزات متاحة. شكرًا!"),
        ("Une licence Pro est déjà active sur ce poste.", "ترخيص Pro مفعّل بالفعل على هذا الجهاز."),
        ("Licence Basic activée (1 société, IFU et auto-entrepreneur). Merci !", "تم تفعيل ترخيص Basic (شركة واحدة، IFU والمقاول الذاتي). شكرًا!"),
        ("Ce poste est déjà sous licence : la prolongation d'essai n'est plus nécessaire.", "هذا الجهاز مرخَّص بالفعل: لا حاجة لتمديد الفترة التجريبية."),
        ("Ce code de prolongation a déjà été utilisé.", "تم استعمال رمز التمديد هذا من قبل."),
        ("Essai prolongé de {0} jours.", "تم تمديد الفترة التجريبية {0} أيام."),
        ("Code invalide pour ce poste. Vérifiez la saisie et l'identifiant machine communiqué à ZENTATIX.", "رمز غير صالح لهذا الجهاز. تحقق من الإدخال ومن المعرّف المُرسَل إلى ZENTATIX."),
        ("Saisissez d'abord le titulaire de la licence (nom ou société).", "أدخل أولًا صاحب الترخيص (الاسم أو الشركة)."),
        ("Connexion au serveur ZENTATIX…", "جارٍ الاتصال بخادم ZENTATIX…"),
        ("Votre demande a été envoyée à ZENTATIX. La licence sera appliquée dès qu'elle sera préparée : cliquez de nouveau sur « Activer en ligne » plus tard, ou saisissez la clé reçue.", "تم إرسال طلبكم إلى ZENTATIX. سيُطبَّق الترخيص فور إعداده: انقروا لاحقًا على «التفعيل عبر الإنترنت» أو أدخلوا المفتاح المستلم."),
        ("Connexion impossible au serveur ZENTATIX. Vérifiez votre connexion Internet, ou saisissez la clé reçue par e-mail / WhatsApp.", "تعذّر الاتصال بخادم ZENTATIX. تحقق من اتصالك بالإنترنت أو أدخل المفتاح المستلم عبر البريد الإلكتروني / واتساب."),
        ("Activation en ligne impossible : {0}", "تعذّر التفعيل عبر الإنترنت: {0}"),
        ("Votre période d'essai est terminée : l'application est en consultation seule (sauvegardes et export possibles).", "انتهت فترتكم التجريبية: التطبيق في وضع الاطلاع فقط (النسخ الاحتياطي والتصدير ممكنان)."),
        ("Cette société n'est pas incluse dans votre licence Basic (une seule société, régimes IFU et auto-entrepreneur : la plus ancienne société concernée). Passez à l'édition Pro pour gérer toutes vos sociétés.", "هذه الشركة غير مشمولة في ترخيص Basic (شركة واحدة، نظاما IFU والمقاول الذاتي: أقدم شركة معنية). انتقلوا إلى إصدار Pro لتسيير جميع شركاتكم."),
        ("Ouvrir la fenêtre Licence ?", "فتح نافذة الترخيص؟"),
        ("L'édition Basic est limitée à une société. Passez à l'édition Pro pour en gérer plusieurs.", "إصدار Basic محدود بشركة واحدة. انتقلوا إلى إصدار Pro لتسيير عدة شركات."),
        ("L'édition Basic gère uniquement les régimes IFU (forfaitaire) et auto-entrepreneur. Choisissez l'un de ces régimes, ou passez à l'édition Pro.", "يدعم إصدار Basic نظامي IFU (الجزافي) والمقاول الذاتي فقط. اختاروا أحدهما أو انتقلوا إلى إصدار Pro."),
        ("Aucune société disponible pour de nouvelles déclarations avec votre licence (édition Basic : une société IFU / auto-entrepreneur non archivée).", "لا توجد شركة متاحة لتصريحات جديدة بموجب ترخيصكم (إصدار Basic: شركة واحدة IFU / مقاول ذاتي غير مؤرشفة)."),
        ("Mise à jour", "التحديث"),
        ("👤  Mode local  ▾", "👤  وضع محلي  ▾"),
        ("Mise à jour {0} disponible", "التحديث {0} متاح"),
        ("Version {0} disponible (installée : {1})", "الإصدار {0} متاح (المثبّت: {1})"),
        ("Nouveautés :", "المستجدات:"),
        ("Cliquer pour installer", "انقر للتثبيت"),
        ("À jour", "محدَّث"),
        ("Aucune mise à jour : DigiFiscal {0} est à jour.", "لا يوجد تحديث: DigiFiscal {0} محدَّث."),
        ("Cliquer pour revérifier.", "انقر لإعادة التحقق."),
        ("Hors ligne", "غير متصل"),
        ("Pas de connexion : impossible de vérifier les mises à jour.", "لا يوجد اتصال: تعذّر التحقق من التحديثات."),
        ("Cliquer pour réessayer.", "انقر لإعادة المحاولة."),
        ("Mises à jour non vérifiées (v{0}).", "لم يتم التحقق من التحديثات (v{0})."),
        ("Cliquer pour vérifier.", "انقر للتحقق."),
        ("Recherche…", "جارٍ البحث…"),
        ("DigiFiscal est à jour (version {0}).", "DigiFiscal محدَّث (الإصدار {0})."),
        ("Recherche impossible : {0}", "تعذّر البحث: {0}"),
        ("La version {0} est disponible (version installée : {1}).", "الإصدار {0} متاح (الإصدار المثبّت: {1})."),
        ("Télécharger et installer maintenant ?", "هل تريد التنزيل والتثبيت الآن؟"),
        ("Une sauvegarde des données est faite avant, puis l'application redémarre.", "يتم أخذ نسخة احتياطية من البيانات أولاً، ثم يُعاد تشغيل التطبيق."),
        ("Téléchargement {0} %", "جارٍ التنزيل {0}%"),
        ("Téléchargement…", "جارٍ التنزيل…"),
        ("Mise à jour impossible : {0}", "تعذّر التحديث: {0}"),
        ("&Fichier", "&ملف"),
        ("Ajouter une société…", "إضافة شركة…"),
        ("Nouvelle déclaration…", "تصريح جديد…"),
        ("Sauvegarder maintenant", "حفظ نسخة احتياطية الآن"),
        ("Sauvegarde créée dans le dossier Sauvegardes.", "تم إنشاء النسخة الاحتياطية في مجلد النسخ الاحتياطية."),
        ("Restaurer une sauvegarde…", "استعادة نسخة احتياطية…"),
        ("Ouvrir le dossier des données", "فتح مجلد البيانات"),
        ("Scan joint", "المسح الضوئي المرفق"),
        ("Joindre le scan", "إرفاق المسح الضوئي"),
        ("Ouvrir le scan", "فتح المسح الضوئي"),
        ("Retirer le scan", "إزالة المسح الضوئي"),
        ("Joindre le scan du reçu de paiement", "إرفاق المسح الضوئي لوصل الدفع"),
        ("Joint : ", "مرفق: "),
        ("Utilisateurs et droits…", "المستخدمون والصلاحيات…"),
        ("Protéger l'application par mot de passe…", "حماية التطبيق بكلمة مرور…"),
        ("Changer mon mot de passe…", "تغيير كلمة المرور الخاصة بي…"),
        ("Se déconnecter", "تسجيل الخروج"),
        ("Désactiver la protection par mot de passe…", "إلغاء الحماية بكلمة المرور…"),
        ("&Navigation", "&التنقّل"),
        ("&Outils", "أ&دوات"),
        ("Formulaires officiels (Documents)", "الاستمارات الرسمية (الوثائق)"),
        ("Paramètres et règles fiscales", "الإعدادات والقواعد الجبائية"),
        ("Positionnement du texte des PDF…", "ضبط موضع النص في ملفات PDF…"),
        ("&Aide", "م&ساعدة"),
        ("Rechercher les mises à jour…", "البحث عن تحديثات…"),
        ("Guide utilisateur", "دليل المستخدم"),
        ("Raccourcis clavier", "اختصارات لوحة المفاتيح"),
        ("Dépannage", "استكشاف الأخطاء"),
        ("Page officielle DGI (formulaires)", "الصفحة الرسمية للمديرية العامة للضرائب (الاستمارات)"),
        ("ZENTATIX — zentatix.dz", "ZENTATIX — zentatix.dz"),
        ("À propos", "حول التطبيق"),
        ("DigiFiscal {0}", "DigiFiscal {0}"),
        ("Aide à la préparation des déclarations fiscales DGI (Algérie).", "أداة مساعدة لإعداد التصريحات الجبائية للمديرية العامة للضرائب (الجزائر)."),
        ("Ne remplace pas la télédéclaration.", "لا تحلّ محلّ التصريح الإلكتروني."),
        ("Application non protégée", "التطبيق غير محمي"),
        ("Accessible sans mot de passe", "يمكن الدخول دون كلمة مرور"),
        ("🔒  Protéger l'application par mot de passe…", "🔒  حماية التطبيق بكلمة مرور…"),
        ("Réactiver la protection avec les comptes existants ?", "هل تريد إعادة تفعيل الحماية بالحسابات الموجودة؟"),
        ("L'application sera relancée sur l'écran de connexion.", "سيُعاد تشغيل التطبيق على شاشة تسجيل الدخول."),
        ("Protection activée. Connectez-vous avec votre identifiant et votre mot de passe.", "تم تفعيل الحماية. سجّل الدخول باسم المستخدم وكلمة المرور."),
        ("Désactiver la protection", "إلغاء الحماية"),
        ("L'application s'ouvrira sans identifiant ni mot de passe. Les comptes sont conservés.", "سيُفتح التطبيق دون اسم مستخدم أو كلمة مرور. الحسابات محفوظة."),
        ("Protection désactivée. L'application s'ouvrira directement au prochain lancement.", "تم إلغاء الحماية. سيُفتح التطبيق مباشرة عند التشغيل القادم."),
        ("Votre mot de passe a été modifié.", "تم تغيير كلمة المرور الخاصة بك."),
        ("Se déconnecter ?", "هل تريد تسجيل الخروج؟"),
        ("Aucune notification : tout est à jour.", "لا توجد إشعارات: كل شيء محدَّث."),
        ("Notifications", "الإشعارات"),
        ("Notifications ({0})", "الإشعارات ({0})"),
        ("Clôturer et archiver « {0} » ?", "هل تريد إقفال وأرشفة « {0} »؟"),
        ("La société n'apparaîtra plus dans les échéances, les notifications ni dans la création de déclarations. Ses données sont conservées et vous pouvez la réactiver à tout moment.", "لن تظهر الشركة بعد الآن في الآجال ولا في الإشعارات ولا عند إنشاء التصريحات. بياناتها محفوظة ويمكنك إعادة تفعيلها في أي وقت."),
        ("Clôturer la société", "إقفال الشركة"),
        ("Aucune société active : toutes les sociétés sont archivées. Réactivez-en une dans Mes sociétés.", "لا توجد شركة نشطة: جميع الشركات مؤرشفة. أعد تفعيل إحداها من «شركاتي»."),
        ("Nouvelle déclaration", "تصريح جديد"),
        ("Ouverture impossible", "تعذّر الفتح"),
        ("Le remplissage PDF du formulaire {0} n'est pas encore disponible.", "تعبئة ملف PDF للاستمارة {0} غير متاحة بعد."),
        ("Champs introuvables dans le PDF : {0}", "حقول غير موجودة في ملف PDF: {0}"),
        ("Génération du PDF impossible", "تعذّر إنشاء ملف PDF"),
        ("Confirmation", "تأكيد"),
        ("Compte", "الحساب"),
        ("Quitter", "خروج"),
        ("Protection", "الحماية"),
        ("Sauvegarde", "نسخة احتياطية"),
        ("Sauvegardes", "النسخ الاحتياطية"),
        ("Formulaires", "الاستمارات"),
        ("Toutes les sociétés", "جميع الشركات"),
        ("(sans nom)", "(بدون اسم)"),
        ("(archivée)", "(مؤرشفة)"),
        ("En retard", "متأخرة"),
        ("Bonjour !", "مرحباً!"),
        ("Voici la situation fiscale de vos sociétés.", "هذه هي الوضعية الجبائية لشركاتك."),
        ("SOCIÉTÉS GÉRÉES", "الشركات المُدارة"),
        ("Dossiers actifs", "ملفات نشطة"),
        ("À préparer", "للإعداد"),
        ("Déposées", "المودَعة"),
        ("Échéances proches", "آجال قريبة"),
        ("Prochaines échéances", "الآجال القادمة"),
        ("Déposée", "مودَعة"),
        ("Aucune échéance à venir pour le moment.", "لا توجد آجال قادمة حالياً."),
        ("0 société", "0 شركة"),
        ("{0} société", "{0} شركة"),
        ("{0} sociétés", "{0} شركة"),
        ("{0} archivée", "{0} مؤرشفة"),
        ("{0} archivées", "{0} مؤرشفة"),
        ("Afficher les sociétés archivées", "عرض الشركات المؤرشفة"),
        ("Gérez vos dossiers fiscaux", "أدِر ملفاتك الجبائية"),
        ("NIF : {0}", "NIF: {0}"),
        ("NIF : ", "NIF: "),
        ("ARCHIVÉE", "مؤرشفة"),
        ("Wilaya : {0}", "الولاية: {0}"),
        ("Exercice : {0}", "السنة المالية: {0}"),
        ("Société clôturée", "شركة مقفلة"),
        ("{0} déclaration en attente", "{0} تصريح في الانتظار"),
        ("{0} déclarations en attente", "{0} تصريحات في الانتظار"),
        ("Dossier à jour", "الملف محدَّث"),
        ("Ouvrir le dossier →", "فتح الملف ←"),
        ("Réactiver", "إعادة التفعيل"),
        ("Clôturer / archiver", "إقفال / أرشفة"),
        ("Ajouter une société", "إضافة شركة"),
        ("Créer un nouveau dossier fiscal", "إنشاء ملف جبائي جديد"),
        ("Aujourd'hui", "اليوم"),
        ("RÉEL", "حقيقي"),
        ("RÉEL SIMPLIFIÉ", "حقيقي مبسّط"),
        ("AUTO-ENTREPRENEUR", "مقاول ذاتي"),
        ("IFU", "IFU"),
        ("Suivi de toutes vos déclarations fiscales", "متابعة جميع تصريحاتك الجبائية"),
        ("+  Nouvelle déclaration", "+  تصريح جديد"),
        ("Société", "الشركة"),
        ("Formulaire", "الاستمارة"),
        ("Type", "النوع"),
        ("Période", "الفترة"),
        ("Total (DA)", "المجموع (دج)"),
        ("Statut", "الحالة"),
        ("Générer le PDF", "إنشاء ملف PDF"),
        ("Marquer déposée", "تعيين كمودَعة"),
        ("Tous les exercices", "جميع السنوات المالية"),
        ("Exercice {0}", "السنة المالية {0}"),
        ("{0} décl.", "{0} تصريح"),
        ("Payée", "مدفوعة"),
        ("Brouillon", "مسودة"),
        ("Supprimer la déclaration {0} ({1}) ?", "هل تريد حذف التصريح {0} ({1})؟"),
        ("Montants à verser et règlements effectués", "المبالغ الواجب دفعها والتسديدات المنجزة"),
        ("Montant (DA)", "المبلغ (دج)"),
        ("Paiement", "الدفع"),
        ("Marquer comme payée", "تعيين كمدفوعة"),
        ("Marquer à payer", "تعيين كغير مدفوعة"),
        ("À payer", "للدفع"),
        ("tranche {0}/3", "القسط {0}/3"),
        ("Reste à payer : {0} DA", "المتبقي للدفع: {0} دج"),
        ("Dates limites de dépôt selon le régime de chaque société (indicatives)", "آخر آجال الإيداع حسب نظام كل شركة (على سبيل الإرشاد)"),
        ("Date limite", "آخر أجل"),
        ("Échéance", "الاستحقاق"),
        ("État", "الوضعية"),
        ("Préparer la déclaration", "إعداد التصريح"),
        ("Cette échéance est déjà couverte par une déclaration déposée.", "هذا الأجل مغطّى بتصريح مودَع بالفعل."),
        ("Formulaires officiels de la DGI (PDF)", "الاستمارات الرسمية للمديرية العامة للضرائب (PDF)"),
        ("Code", "الرمز"),
        ("Intitulé", "العنوان"),
        ("Périodicité", "الدورية"),
        ("Régime(s)", "النظام/الأنظمة"),
        ("PDF local", "PDF محلي"),
        ("Ouvrir le formulaire", "فتح الاستمارة"),
        ("Récolter les PDF", "جلب ملفات PDF"),
        ("Page officielle DGI", "الصفحة الرسمية للمديرية العامة للضرائب"),
        ("Dossier local", "المجلد المحلي"),
        ("Téléchargement de {0}…", "جارٍ تنزيل {0}…"),
        ("{0} formulaire(s) téléchargé(s)", "تم تنزيل {0} استمارة"),
        ("{0} PDF téléchargé(s) depuis {1}.", "تم تنزيل {0} ملف PDF من {1}."),
        ("Échecs :", "حالات الفشل:"),
        ("Récolte des formulaires", "جلب الاستمارات"),
        ("Estimations rapides, non contractuelles", "تقديرات سريعة غير ملزمة"),
        ("Simulateur IFU (forfaitaire)", "محاكي IFU (النظام الجزافي)"),
        ("CA — production / vente de biens (DA)", "رقم الأعمال — إنتاج / بيع سلع (دج)"),
        ("CA — services / autres activités (DA)", "رقم الأعمال — خدمات / أنشطة أخرى (دج)"),
        ("CA — auto-entrepreneur (DA)", "رقم الأعمال — مقاول ذاتي (دج)"),
        ("Simulateur TVA (réel)", "محاكي الرسم على القيمة المضافة (النظام الحقيقي)"),
        ("TVA collectée (DA)", "الرسم المحصَّل (دج)"),
        ("TVA déductible (DA)", "الرسم القابل للخصم (دج)"),
        ("Crédit de TVA reporté (DA)", "رصيد الرسم المرحَّل (دج)"),
        ("IFU estimé : {0} DA", "IFU المقدَّر: {0} دج"),
        ("TVA à payer : {0} DA", "الرسم الواجب دفعه: {0} دج"),
        ("TVA à payer : 0,00 DA", "الرسم الواجب دفعه: 0,00 دج"),
        ("Crédit de TVA à reporter : {0} DA", "رصيد الرسم المراد ترحيله: {0} دج"),
        ("Taux et seuils : appliqués aux NOUVELLES déclarations (les déclarations existantes gardent leurs règles) — à vérifier selon la loi de finances", "النسب والعتبات: تُطبَّق على التصريحات الجديدة فقط (التصريحات الحالية تحتفظ بقواعدها) — يُرجى التحقق وفق قانون المالية"),
        ("Taux IFU — production / vente de biens (%)", "نسبة IFU — إنتاج / بيع سلع (%)"),
        ("Taux IFU — autres activités (%)", "نسبة IFU — أنشطة أخرى (%)"),
        ("Taux IFU — auto-entrepreneur (%)", "نسبة IFU — مقاول ذاتي (%)"),
        ("Minimum d'imposition IFU (DA)", "الحد الأدنى للضريبة IFU (دج)"),
        ("Minimum auto-entrepreneur (DA)", "الحد الأدنى للمقاول الذاتي (دج)"),
        ("Plafond de CA IFU (DA)", "سقف رقم الأعمال IFU (دج)"),
        ("Plafond de CA auto-entrepreneur (DA)", "سقف رقم الأعمال للمقاول الذاتي (دج)"),
        ("Taille du texte dans le PDF (pt)", "حجم النص في ملف PDF (نقطة)"),
        ("Serveur des formulaires PDF", "خادم استمارات PDF"),
        ("Sauvegardes (une par jour automatiquement, 30 conservées)", "النسخ الاحتياطية (واحدة يومياً تلقائياً، يُحتفظ بـ 30)"),
        ("Restaurer la sélection…", "استعادة النسخة المحددة…"),
        ("Sélectionnez une sauvegarde.", "اختر نسخة احتياطية."),
        ("Restaurer « {0} » ?", "هل تريد استعادة « {0} »؟"),
        ("L'état actuel est sauvegardé avant restauration, puis l'application redémarre.", "تُحفَظ الحالة الحالية قبل الاستعادة، ثم يُعاد تشغيل التطبيق."),
        ("Restauration impossible : {0}", "تعذّرت الاستعادة: {0}"),
        ("Enregistrer", "حفظ"),
        ("Paramètres enregistrés. Ils s'appliquent aux nouvelles déclarations ; les déclarations existantes conservent leurs règles d'origine.", "تم حفظ الإعدادات. تُطبَّق على التصريحات الجديدة؛ أما التصريحات الحالية فتحتفظ بقواعدها الأصلية."),
        ("Restaurer", "استعادة"),
        ("Tous", "الكل"),
        ("Modifier", "تعديل"),
        ("Supprimer", "حذف"),
        ("Annuler", "إلغاء"),
        ("Ajouter", "إضافة"),
        ("Se connecter", "تسجيل الدخول"),
        ("DigiFiscal — Connexion", "DigiFiscal — تسجيل الدخول"),
        ("Connexion", "تسجيل الدخول"),
        ("Mot de passe", "كلمة المرور"),
        ("Identifiant", "اسم المستخدم"),
        ("Identifiant ou mot de passe incorrect.", "اسم المستخدم أو كلمة المرور غير صحيحة."),
        ("DigiFiscal — Protéger l'application", "DigiFiscal — حماية التطبيق"),
        ("Protéger DigiFiscal par mot de passe", "حماية DigiFiscal بكلمة مرور"),
        ("Créez le compte administrateur. Dès le prochain lancement, l'identifiant et le mot de passe seront demandés. Conservez bien ce mot de passe.", "أنشئ حساب المدير. عند التشغيل القادم سيُطلب اسم المستخدم وكلمة المرور. احتفظ بكلمة المرور جيداً."),
        ("Nom complet", "الاسم الكامل"),
        ("Nom", "الاسم"),
        ("Identifiant (sans espace)", "اسم المستخدم (بدون فراغات)"),
        ("Mot de passe (8 caractères min., lettres et chiffres)", "كلمة المرور (8 أحرف على الأقل، حروف وأرقام)"),
        ("Confirmer le mot de passe", "تأكيد كلمة المرور"),
        ("Confirmer", "تأكيد"),
        ("Activer la protection", "تفعيل الحماية"),
        ("Saisissez le nom complet.", "أدخل الاسم الكامل."),
        ("L'identifiant doit faire au moins 3 caractères, sans espace.", "يجب أن يتكوّن اسم المستخدم من 3 أحرف على الأقل ودون فراغات."),
        ("Les deux mots de passe sont différents.", "كلمتا المرور غير متطابقتين."),
        ("Compte administrateur", "حساب المدير"),
        ("Votre mot de passe", "كلمة المرور الخاصة بك"),
        ("Mot de passe incorrect.", "كلمة المرور غير صحيحة."),
        ("Changer mon mot de passe", "تغيير كلمة المرور الخاصة بي"),
        ("Nouveau mot de passe — {0}", "كلمة مرور جديدة — {0}"),
        ("Mot de passe actuel", "كلمة المرور الحالية"),
        ("Nouveau mot de passe (8 caractères min., lettres et chiffres)", "كلمة مرور جديدة (8 أحرف على الأقل، حروف وأرقام)"),
        ("Confirmer le nouveau mot de passe", "تأكيد كلمة المرور الجديدة"),
        ("Le mot de passe actuel est incorrect.", "كلمة المرور الحالية غير صحيحة."),
        ("Compte actif (peut se connecter)", "حساب نشط (يمكنه تسجيل الدخول)"),
        ("Actif", "نشط"),
        ("Nouvel utilisateur", "مستخدم جديد"),
        ("Modifier — {0}", "تعديل — {0}"),
        ("Rôle", "الدور"),
        ("Rôles : Administrateur = tout · Comptable = tout sauf administration · Opérateur = saisie des brouillons", "الأدوار: مدير = كل شيء · محاسب = كل شيء عدا الإدارة · مُدخِل = إدخال المسودات"),
        ("Mot de passe initial (8 caractères min., lettres et chiffres)", "كلمة المرور الأولية (8 أحرف على الأقل، حروف وأرقام)"),
        ("Cet identifiant existe déjà.", "اسم المستخدم هذا موجود بالفعل."),
        ("Il doit rester au moins un administrateur actif.", "يجب أن يبقى مدير نشط واحد على الأقل."),
        ("Vous ne pouvez pas désactiver votre propre compte ni changer votre propre rôle.", "لا يمكنك تعطيل حسابك ولا تغيير دورك."),
        ("Utilisateurs et droits", "المستخدمون والصلاحيات"),
        ("Utilisateur", "مستخدم"),
        ("Utilisateurs", "المستخدمون"),
        ("Dernière connexion", "آخر دخول"),
        ("Mot de passe…", "كلمة المرور…"),
        ("Mot de passe modifié.", "تم تغيير كلمة المرور."),
        ("Vous ne pouvez pas supprimer votre propre compte.", "لا يمكنك حذف حسابك الخاص."),
        ("Supprimer le compte « {0} » ?", "هل تريد حذف الحساب « {0} »؟"),
        ("Astuce : désactivez-le plutôt si la personne peut revenir.", "نصيحة: عطّل الحساب بدلاً من حذفه إذا كان الشخص قد يعود."),
        ("Oui", "نعم"),
        ("Non", "لا"),
        ("Administrateur", "مدير"),
        ("Comptable", "محاسب"),
        ("Opérateur (saisie)", "مُدخِل بيانات (إدخال)"),
        ("Le mot de passe doit contenir au moins 8 caractères.", "يجب أن تحتوي كلمة المرور على 8 أحرف على الأقل."),
        ("Le mot de passe doit contenir au moins une lettre et un chiffre.", "يجب أن تحتوي كلمة المرور على حرف ورقم على الأقل."),
        ("Droits insuffisants", "صلاحيات غير كافية"),
        ("Votre rôle ({0}) ne permet pas cette action.", "دورك ({0}) لا يسمح بهذا الإجراء."),
        ("L'entreprise emploie des salariés (G50 ter trimestrielle + volet salaires de la G12 bis)", "المؤسسة تشغّل أجراء (G50 ter فصلي + قسم الأجور في G12 bis)"),
        ("Société clôturée (archivée) : retirée des échéances, notifications et nouvelles déclarations", "شركة مقفلة (مؤرشفة): تُستبعد من الآجال والإشعارات والتصريحات الجديدة"),
        ("Nouveau contribuable (activité débutée) : pas de G12, seulement la G12 bis (art. 3 bis CPF)", "مكلَّف جديد (بدأ النشاط): لا G12، فقط G12 bis (المادة 3 مكرر من قانون الإجراءات الجبائية)"),
        ("Modifier la société", "تعديل الشركة"),
        ("Identité", "الهوية"),
        ("Raison sociale et identifiants fiscaux", "التسمية الاجتماعية والمعرّفات الجبائية"),
        ("Nom / Raison sociale", "الاسم / التسمية الاجتماعية"),
        ("NIN (identification nationale)", "NIN (التعريف الوطني)"),
        ("Numéro d'article d'imposition", "رقم مادة الضريبة"),
        ("Activité", "النشاط"),
        ("Nature, début et exonération éventuelle", "الطبيعة والبداية والإعفاء المحتمل"),
        ("Activité(s) exercée(s)", "النشاط/الأنشطة الممارَسة"),
        ("Date de début d'activité", "تاريخ بداية النشاط"),
        ("Activité exonérée", "نشاط معفى"),
        ("Code activité (G50 ter, 9 caractères)", "رمز النشاط (G50 ter، 9 أحرف)"),
        ("Coordonnées", "بيانات الاتصال"),
        ("Adresses et contact", "العناوين والاتصال"),
        ("Adresse du lieu d'exercice de l'activité", "عنوان مكان ممارسة النشاط"),
        ("Adresse du domicile du contribuable", "عنوان سكن المكلَّف"),
        ("Numéro de téléphone", "رقم الهاتف"),
        ("Rattachement fiscal", "الانتماء الجبائي"),
        ("Régime et en-tête des formulaires DGI", "النظام وترويسة استمارات المديرية العامة للضرائب"),
        ("Régime fiscal", "النظام الجبائي"),
        ("DIW de (wilaya)", "المديرية الولائية للضرائب لولاية"),
        ("Recette des impôts de", "قباضة الضرائب لـ"),
        ("Commune de", "بلدية"),
        ("Business Partner", "شريك الأعمال"),
        ("Business Partner (BP)", "شريك الأعمال (BP)"),
        ("Référence BP, e-mail, WhatsApp et adresse en arabe", "مرجع شريك الأعمال، البريد الإلكتروني، واتساب والعنوان بالعربية"),
        ("E-mail", "البريد الإلكتروني"),
        ("WhatsApp", "واتساب"),
        ("Ville (en arabe)", "المدينة (بالعربية)"),
        ("Commune (en arabe)", "البلدية (بالعربية)"),
        ("L'adresse e-mail n'est pas valide.", "عنوان البريد الإلكتروني غير صالح."),
        ("Situation particulière du contribuable", "الوضعية الخاصة للمكلَّف"),
        ("Liste des communes indisponible (connexion internet requise la première fois). Saisie libre possible.", "قائمة البلديات غير متاحة (يلزم اتصال بالإنترنت أول مرة). الإدخال الحر ممكن."),
        ("Supprimer la société", "حذف الشركة"),
        ("Supprimer « {0} » et toutes ses déclarations ?", "هل تريد حذف « {0} » وجميع تصريحاتها؟"),
        ("Saisissez le nom de la société.", "أدخل اسم الشركة."),
        ("Structure", "الهيكل"),
        ("Options", "خيارات"),
        ("NIS", "NIS"),
        ("NIF", "NIF"),
        ("ANADE (ex-ANSEJ)", "ANADE (ANSEJ سابقاً)"),
        ("Exonération des activités artisanales", "إعفاء الأنشطة الحرفية"),
        ("Autres exonérations", "إعفاءات أخرى"),
        ("Aucune", "لا شيء"),
        ("ARTISANAT", "الحرف"),
        ("AUTRES", "أخرى"),
        ("Janvier", "جانفي"),
        ("Février", "فيفري"),
        ("Mars", "مارس"),
        ("Avril", "أفريل"),
        ("Mai", "ماي"),
        ("Juin", "جوان"),
        ("Juillet", "جويلية"),
        ("Août", "أوت"),
        ("Septembre", "سبتمبر"),
        ("Octobre", "أكتوبر"),
        ("Novembre", "نوفمبر"),
        ("Décembre", "ديسمبر"),
        ("T{0} {1}", "الثلاثي {0} {1}"),
        ("IFU prévisionnelle {0}", "IFU التقديري {0}"),
        ("IFU définitive {0}", "IFU النهائي {0}"),
        ("IRG/salaires T{0} {1}", "IRG/الأجور الثلاثي {0} {1}"),
        ("À venir", "قادمة"),
        ("Proche", "قريبة"),
        ("En retard : {0}", "متأخرة: {0}"),
        ("échéance du {0} dépassée de {1} j", "تجاوز أجل {0} بـ {1} يوماً"),
        ("Échéance proche : {0}", "أجل قريب: {0}"),
        ("{0} (aujourd'hui)", "{0} (اليوم)"),
        ("{0} (dans {1} j)", "{0} (خلال {1} يوماً)"),
        ("{0} paiement(s) à effectuer", "{0} دفعة مطلوب إجراؤها"),
        ("{0} déclaration(s) en brouillon", "{0} تصريح(ات) في صيغة مسودة"),
        ("À terminer puis à déposer", "للإتمام ثم الإيداع"),
        ("Aucune sauvegarde récente", "لا توجد نسخة احتياطية حديثة"),
        ("Aucune sauvegarde n'existe encore (Fichier → Sauvegarder maintenant)", "لا توجد أي نسخة احتياطية بعد (ملف ← حفظ نسخة احتياطية الآن)"),
        ("Dernière sauvegarde : {0}", "آخر نسخة احتياطية: {0}"),
        ("L'adresse de mise à jour doit être en https.", "يجب أن يكون عنوان التحديث بروتوكول https."),
        ("Fichier de version illisible.", "ملف الإصدار غير قابل للقراءة."),
        ("Mise à jour refusée : l'empreinte SHA-256 est absente du fichier de version.", "تم رفض التحديث: بصمة SHA-256 غير موجودة في ملف الإصدار."),
        ("Le fichier téléchargé est corrompu ou altéré (empreinte SHA-256 différente) : mise à jour annulée.", "الملف المنزَّل تالف أو معدَّل (بصمة SHA-256 مختلفة): تم إلغاء التحديث."),
        ("Format de mise à jour non pris en charge (.zip, .exe ou .msi attendu).", "صيغة التحديث غير مدعومة (المتوقع: \u200E.zip أو \u200E.exe أو \u200E.msi)."),
        ("Archive invalide : {0} introuvable.", "أرشيف غير صالح: {0} غير موجود."),
        ("Aperçu de la page indisponible (les champs restent déplaçables).", "معاينة الصفحة غير متاحة (يمكن تحريك الحقول)."),
        ("Page 1", "الصفحة 1"),
        ("Page 2", "الصفحة 2"),
        ("Montants alignés à gauche", "المبالغ محاذاة لليسار"),
        ("Positionnement du texte des PDF", "ضبط موضع النص في ملفات PDF"),
        ("Formulaire :", "الاستمارة:"),
        ("Zoom :", "التكبير:"),
        ("Pas (pt) :", "الخطوة (نقطة):"),
        ("Déplacer vers la gauche", "تحريك لليسار"),
        ("Déplacer vers la droite", "تحريك لليمين"),
        ("Déplacer vers le haut", "تحريك للأعلى"),
        ("Déplacer vers le bas", "تحريك للأسفل"),
        ("Glissez un champ sur la page avec la souris (Ctrl+clic pour en sélectionner plusieurs).", "اسحب حقلاً على الصفحة بالفأرة (Ctrl+نقر لتحديد عدة حقول)."),
        ("Flèches du clavier : déplacement fin (Maj : x 4, Ctrl : 0,1 pt, Suppr : remise à zéro).", "أسهم لوحة المفاتيح: تحريك دقيق (Shift: ×4، Ctrl: 0.1 نقطة، Delete: تصفير)."),
        ("Vous pouvez aussi saisir X / Y en points (1 pt ≈ 0,35 mm). « Toute la page » décale tous les champs de la page.", "يمكنك أيضاً إدخال X / Y بالنقاط (1 نقطة ≈ 0.35 مم). «الصفحة كلها» تزيح جميع حقول الصفحة."),
        ("Champ", "الحقل"),
        ("X (pt)", "X (نقطة)"),
        ("Y (pt)", "Y (نقطة)"),
        ("Aperçu PDF", "معاينة PDF"),
        ("Aperçu", "معاينة"),
        ("Aperçu impossible", "تعذّرت المعاينة"),
        ("Ligne à zéro", "تصفير السطر"),
        ("Tout à zéro", "تصفير الكل"),
        ("Remettre à zéro tous les décalages de ce formulaire ?", "هل تريد تصفير جميع الإزاحات لهذه الاستمارة؟"),
        ("▸ Toute la page 1", "▸ الصفحة 1 كلها"),
        ("▸ Toute la page 2", "▸ الصفحة 2 كلها"),
        ("Liste des champs indisponible : {0}", "قائمة الحقول غير متاحة: {0}"),
        ("(p. {0})", "(ص. {0})"),
        ("Pas de remplissage PDF pour {0}.", "لا توجد تعبئة PDF للاستمارة {0}."),
        ("Formulaire inconnu.", "استمارة غير معروفة."),
        ("Modèle PDF introuvable : {0}", "نموذج PDF غير موجود: {0}"),
        ("Champs introuvables : {0}", "حقول غير موجودة: {0}"),
        ("Positionnement", "الضبط"),
        ("Mois", "الشهر"),
        ("Trimestre", "الثلاثي"),
        ("Reprendre le CA de la G12", "استرجاع رقم الأعمال من G12"),
        ("Reprendre l'IRG des G50 ter", "استرجاع IRG من G50 ter"),
        ("Paiement intégral du minimum d'imposition (auto-entrepreneur)", "الدفع الكامل للحد الأدنى للضريبة (مقاول ذاتي)"),
        ("Paiement fractionné de l'IFU (50 % au dépôt, 25 % en septembre, 25 % en décembre)", "الدفع المجزّأ لضريبة IFU (50% عند الإيداع، 25% في سبتمبر، 25% في ديسمبر)"),
        ("Sauvegardé", "تم الحفظ"),
        ("← Précédent", "→ السابق"),
        ("Prévisualiser le PDF", "معاينة ملف PDF"),
        ("Modifier la déclaration", "تعديل التصريح"),
        ("1. Période", "1. الفترة"),
        ("2. Saisie", "2. الإدخال"),
        ("3. Vérification", "3. التحقق"),
        ("4. PDF", "4. PDF"),
        ("Type de déclaration", "نوع التصريح"),
        ("Année", "السنة"),
        ("Informations de déclaration", "معلومات التصريح"),
        ("Libellé", "البيان"),
        ("Base / CA (DA)", "الأساس / رقم الأعمال (دج)"),
        ("Taux (%)", "النسبة (%)"),
        ("CA prévisionnel G12 (DA)", "رقم الأعمال التقديري G12 (دج)"),
        ("Dont exonéré (DA)", "منه معفى (دج)"),
        ("TOTAL À PAYER", "المجموع الواجب دفعه"),
        ("Saisie des montants", "إدخال المبالغ"),
        ("Vérification avant dépôt", "التحقق قبل الإيداع"),
        ("Générer le PDF rempli…", "إنشاء ملف PDF معبَّأ…"),
        ("Le remplissage PDF de ce formulaire n'est pas encore disponible.", "تعبئة ملف PDF لهذه الاستمارة غير متاحة بعد."),
        ("PDF", "PDF"),
        ("Statut de la déclaration", "حالة التصريح"),
        ("Finalisation", "الإنهاء"),
        ("T1 (janvier – mars)", "الثلاثي 1 (جانفي – مارس)"),
        ("T2 (avril – juin)", "الثلاثي 2 (أفريل – جوان)"),
        ("T3 (juillet – septembre)", "الثلاثي 3 (جويلية – سبتمبر)"),
        ("T4 (octobre – décembre)", "الثلاثي 4 (أكتوبر – ديسمبر)"),
        ("Choisissez la société et le type de déclaration.", "اختر الشركة ونوع التصريح."),
        ("Choisissez la période.", "اختر الفترة."),
        ("Une déclaration {0} existe déjà pour « {1} »", "يوجد بالفعل تصريح {0} للشركة « {1} »"),
        ("{0} (statut : {1}).", "{0} (الحالة: {1})."),
        ("Impossible d'en créer une autre : ouvrez-la depuis Déclarations → Modifier, ou choisissez une autre période.", "لا يمكن إنشاء تصريح آخر: افتحه من «التصريحات ← تعديل»، أو اختر فترة أخرى."),
        ("Déclaration existante", "تصريح موجود"),
        ("Saisir les montants →", "إدخال المبالغ ←"),
        ("Vérifier la déclaration →", "التحقق من التصريح ←"),
        ("Continuer vers le PDF →", "المتابعة إلى PDF ←"),
        ("Terminer ✓", "إنهاء ✓"),
        ("Brouillon enregistré", "تم حفظ المسودة"),
        ("brouillon", "مسودة"),
        ("déposée", "مودَعة"),
        ("payée", "مدفوعة"),
        ("Déclaration {0}", "التصريح {0}"),
        ("L'aperçu PDF du formulaire {0} n'est pas encore disponible : ses champs ne sont pas encore définis dans l'application.", "معاينة PDF للاستمارة {0} غير متاحة بعد: لم يتم تحديد حقولها في التطبيق."),
        ("CA réalisé (DA)", "رقم الأعمال المحقَّق (دج)"),
        ("IFU complémentaire (DA)", "IFU التكميلي (دج)"),
        ("Aucune G12 trouvée pour cette société et l'exercice {0}. Saisissez le CA prévisionnel à la main, ou laissez-le à zéro (nouveau contribuable : IFU dû en totalité).", "لم يتم العثور على G12 لهذه الشركة والسنة المالية {0}. أدخل رقم الأعمال التقديري يدوياً، أو اتركه صفراً (مكلَّف جديد: IFU مستحق بالكامل)."),
        ("Aucune G50 ter trouvée pour cette société et l'exercice {0}. Créez d'abord les G50 ter trimestrielles, ou saisissez l'IRG à la main.", "لم يتم العثور على G50 ter لهذه الشركة والسنة المالية {0}. أنشئ أولاً تصريحات G50 ter الفصلية، أو أدخل IRG يدوياً."),
        ("IRG cumulé de l'exercice : {0} DA sur {1} trimestre(s) (repris dans la G12 bis)", "IRG المتراكم للسنة المالية: {0} دج عن {1} ثلاثي(ات) (يُنقل إلى G12 bis)"),
        ("{0} DA", "{0} دج"),
        ("Montants calculés d'après vos saisies : aide à la préparation, non contractuelle.", "مبالغ محسوبة انطلاقاً من إدخالاتك: مساعدة على الإعداد، غير ملزمة."),
        ("Société : {0}   ({1})", "الشركة: {0}   ({1})"),
        ("Formulaire : {0}", "الاستمارة: {0}"),
        ("Période : {0}", "الفترة: {0}"),
        ("Aucun montant saisi.", "لم يتم إدخال أي مبلغ."),
        ("{0} : {1} DA", "{0}: {1} دج"),
        ("{0} : {1} DA (CA {2} DA dont exonéré {3} DA)", "{0}: {1} دج (رقم الأعمال {2} دج منه معفى {3} دج)"),
        ("{0} : réalisé {1} DA, prévisionnel {2} DA → IFU complémentaire {3} DA", "{0}: المحقَّق {1} دج، التقديري {2} دج ← IFU التكميلي {3} دج"),
        ("{0} : réalisé {1} DA (dont exonéré {2}), prévisionnel {3} DA → IFU complémentaire {4} DA", "{0}: المحقَّق {1} دج (منه معفى {2})، التقديري {3} دج ← IFU التكميلي {4} دج"),
        ("{0} : {1}", "{0}: {1}"),
        ("Volet salaires (année N) :", "قسم الأجور (السنة N):"),
        ("TOTAL : {0} DA", "المجموع: {0} دج"),
        ("Le total est nul : vérifiez vos montants.", "المجموع معدوم: تحقق من المبالغ."),
        ("Société employeur : G50 ter manquante(s) pour l'exercice {0} ({1}).", "شركة مشغِّلة: G50 ter مفقود للسنة المالية {0} ({1})."),
        ("L'IRG du volet salaires ({0} DA) diffère du cumul des G50 ter ({1} DA) : utilisez « Reprendre l'IRG des G50 ter ».", "IRG في قسم الأجور ({0} دج) يختلف عن مجموع G50 ter ({1} دج): استعمل « استرجاع IRG من G50 ter »."),
        ("Société exonérée : aucune part exonérée saisie, tout le CA est traité comme imposable.", "شركة معفاة: لم يُدخل أي جزء معفى، يُعامل كامل رقم الأعمال كخاضع للضريبة."),
        ("Nouveau contribuable : la G12 n'est pas due (art. 3 bis CPF). Déposez seulement la G12 bis, avant le 20 janvier de l'année suivant le début d'activité.", "مكلَّف جديد: لا يجب إيداع G12 (المادة 3 مكرر من قانون الإجراءات الجبائية). أودع G12 bis فقط، قبل 20 جانفي من السنة التي تلي بداية النشاط."),
        ("La société n'est pas marquée « employeur » : cochez-le dans Mes sociétés → Modifier.", "الشركة غير معلَّمة كـ «مشغِّل»: فعِّل ذلك من «شركاتي ← تعديل»."),
        ("Une déclaration existe déjà pour cette société, ce formulaire et cette période.", "يوجد بالفعل تصريح لهذه الشركة وهذه الاستمارة وهذه الفترة."),
        ("Paiement intégral du minimum d'imposition : {0} DA", "الدفع الكامل للحد الأدنى للضريبة: {0} دج"),
        ("IFU dû (calcul réel) : {0} DA", "IFU المستحق (الحساب الفعلي): {0} دج"),
        ("⚠ L'IFU calculé dépasse le minimum : décochez « Paiement intégral du minimum » pour payer l'IFU en totalité ou en fractionné.", "⚠ IFU المحسوب يتجاوز الحد الأدنى: ألغِ تحديد « الدفع الكامل للحد الأدنى » لدفع IFU كاملاً أو مجزّأً."),
        ("Tranche {0}", "القسط {0}"),
        ("⚠ Le fractionnement sera appliqué dès que le total à payer sera calculé.", "⚠ سيُطبَّق التجزئة بمجرد حساب المجموع الواجب دفعه."),
        ("⚠ Le 30 juin est dépassé : sauf prorogation de la DGI, le fractionnement est perdu et l'impôt est dû en totalité au dépôt.", "⚠ تم تجاوز 30 جوان: ما لم تمدّد المديرية العامة للضرائب الأجل، يسقط التجزئة وتصبح الضريبة مستحقة بالكامل عند الإيداع."),
        ("Le PDF officiel sera rempli avec les informations de la société (en-tête du formulaire). Le texte est écrit directement sur la page : le PDF généré est figé.", "سيُعبَّأ ملف PDF الرسمي بمعلومات الشركة (ترويسة الاستمارة). يُكتب النص مباشرة على الصفحة: ملف PDF الناتج غير قابل للتعديل."),
        ("Le remplissage automatique de ce formulaire n'est pas encore disponible : reportez les montants de l'étape précédente sur le formulaire officiel ou sur le portail de télédéclaration.", "التعبئة التلقائية لهذه الاستمارة غير متاحة بعد: انقل مبالغ الخطوة السابقة إلى الاستمارة الرسمية أو إلى بوابة التصريح الإلكتروني."),
        ("Régime du réel", "النظام الحقيقي"),
        ("Réel simplifié", "النظام الحقيقي المبسّط"),
        ("Auto-entrepreneur (IFU, minimum 10 000 DA)", "مقاول ذاتي (IFU، الحد الأدنى 10 000 دج)"),
        ("Forfaitaire (IFU)", "الجزافي (IFU)"),
        ("Auto-entrepreneur", "مقاول ذاتي"),
        ("Déclaration d'existence (ouverture du dossier fiscal)", "تصريح بالوجود (فتح الملف الجبائي)"),
        ("À l'ouverture (30 jours)", "عند الافتتاح (30 يوماً)"),
        ("Bordereau avis de versement (TVA, retenues, acomptes, TLS…)", "جدول إشعار بالدفع (الرسم على القيمة المضافة، الاقتطاعات، التسبيقات، رسم التضامن المحلي…)"),
        ("Mensuelle (réel)", "شهرية (النظام الحقيقي)"),
        ("Trimestrielle (réel simplifié)", "فصلية (النظام الحقيقي المبسّط)"),
        ("Déclaration annuelle IBS / liasse fiscale", "التصريح السنوي IBS / الكشوف الجبائية"),
        ("Annuelle", "سنوية"),
        ("État 104", "الكشف 104"),
        ("Relevé détaillé des ventes en gros", "كشف مفصّل لمبيعات الجملة"),
        ("Annuelle (avant le 30 avril)", "سنوية (قبل 30 أفريل)"),
        ("IFU : déclaration prévisionnelle du chiffre d'affaires", "IFU: التصريح التقديري برقم الأعمال"),
        ("IFU : déclaration définitive du chiffre d'affaires", "IFU: التصريح النهائي برقم الأعمال"),
        ("Annuelle (avant le 20 janvier)", "سنوية (قبل 20 جانفي)"),
        ("IRG/salaires de l'employeur à l'IFU (avis de versement)", "IRG/أجور المشغِّل الخاضع لـ IFU (إشعار بالدفع)"),
        ("Trimestrielle (20 avril, juillet, octobre, janvier)", "فصلية (20 أفريل، جويلية، أكتوبر، جانفي)"),
        ("Complément : minimum d'imposition", "تكملة: الحد الأدنى للضريبة"),
        ("Nombre de salariés", "عدد الأجراء"),
        ("Montant global brut des salaires versés (année N)", "المبلغ الإجمالي الخام للأجور المدفوعة (السنة N)"),
        ("Montant des charges sociales versées (année N)", "مبلغ الأعباء الاجتماعية المدفوعة (السنة N)"),
        ("Montant annuel de l'IRG acquitté (année N)", "المبلغ السنوي لـ IRG المسدَّد (السنة N)"),
        ("Montant des salaires et rémunérations imposables", "مبلغ الأجور والمرتبات الخاضعة للضريبة"),
        ("Montant IRG/Salaires versé (barème IRG)", "مبلغ IRG/الأجور المدفوع (جدول IRG)"),
        ("TVA collectée", "الرسم المحصَّل (TVA)"),
        ("TVA déductible", "الرسم القابل للخصم (TVA)"),
        ("Crédit de TVA reporté", "رصيد الرسم المرحَّل (TVA)"),
        ("IRG / salaires (retenues)", "IRG / الأجور (الاقتطاعات)"),
        ("Acompte provisionnel (IBS / IRG-BIC)", "التسبيق المؤقت (IBS / IRG-BIC)"),
        ("Taxe locale de solidarité (TLS)", "رسم التضامن المحلي (TLS)"),
        ("Droit de timbre", "حق الطابع"),
        ("Autres taxes / retenues", "رسوم / اقتطاعات أخرى"),
        ("Production et vente de biens", "إنتاج وبيع السلع"),
        ("Autres activités (services…)", "أنشطة أخرى (خدمات…)"),
        ("Saisissez aussi le montant des salaires imposables (colonne du formulaire)", "أدخل أيضاً مبلغ الأجور الخاضعة للضريبة (عمود الاستمارة)"),
        ("IRG supérieur aux salaires imposables : à vérifier", "IRG أكبر من الأجور الخاضعة للضريبة: يلزم التحقق"),
        ("CA réalisé : {0} DA", "رقم الأعمال المحقَّق: {0} دج"),
        ("CA réalisé : {0} DA (dont exonéré : {1} DA)", "رقم الأعمال المحقَّق: {0} دج (منه معفى: {1} دج)"),
        ("CA total : {0} DA", "مجموع رقم الأعمال: {0} دج"),
        ("CA total : {0} DA (dont exonéré : {1} DA)", "مجموع رقم الأعمال: {0} دج (منه معفى: {1} دج)"),
        ("CA prévisionnel (G12) : {0} DA ; CA complémentaire : {1} DA", "رقم الأعمال التقديري (G12): {0} دج ؛ رقم الأعمال التكميلي: {1} دج"),
        ("aucun CA prévisionnel (G12) : IFU dû en totalité", "لا يوجد رقم أعمال تقديري (G12): IFU مستحق بالكامل"),
        ("minimum d'imposition appliqué ({0} DA)", "تم تطبيق الحد الأدنى للضريبة ({0} دج)"),
        ("auto-entrepreneur : IFU dû = calcul réel (non arrondi au minimum) ; minimum d'imposition : {0} DA", "مقاول ذاتي: IFU المستحق = الحساب الفعلي (دون رفعه إلى الحد الأدنى) ؛ الحد الأدنى للضريبة: {0} دج"),
        ("dépasse le plafond IFU ({0} DA) : l'IFU reste applicable cette année et la suivante, puis passage au réel (art. 282 ter)", "تجاوز سقف IFU ({0} دج): يبقى IFU مطبَّقاً هذه السنة والتي تليها، ثم الانتقال إلى النظام الحقيقي (المادة 282 مكرر 3)"),
        ("CA auto-entrepreneur au-dessus de {0} DA : seuil du statut dépassé, à vérifier", "رقم أعمال المقاول الذاتي فوق {0} دج: تم تجاوز عتبة الصفة، يلزم التحقق"),
        ("Paiement intégral au dépôt de la G12", "الدفع الكامل عند إيداع G12"),
        ("Au dépôt de la G12 (50 % de l'IFU)", "عند إيداع G12 (50% من IFU)"),
        ("Du 1er au 15 septembre (25 % de l'IFU)", "من 1 إلى 15 سبتمبر (25% من IFU)"),
        ("Du 1er au 15 décembre (25 % de l'IFU)", "من 1 إلى 15 ديسمبر (25% من IFU)"),
        ("Ma société", "شركتي"),
        ("La base de données est illisible ({0}).", "قاعدة البيانات غير قابلة للقراءة ({0})."),
        ("Elle a été mise de côté :", "تم وضعها جانباً:"),
        ("Restaurez une sauvegarde depuis Paramètres.", "استعد نسخة احتياطية من «الإعدادات»."),
        ("Aucun résultat.", "لا توجد نتائج."),
        ("Rechercher dans le guide…", "البحث في الدليل…"),
        ("Guide utilisateur — DigiFiscal", "دليل المستخدم — DigiFiscal"),
        ("Langue", "اللغة"),
        ("Français", "Français"),
        ("العربية", "العربية"),
        ("Moyen de paiement", "وسيلة الدفع"),
        ("Enregistrer le paiement", "تسجيل الدفع"),
        ("Choisissez le moyen de paiement", "اختر وسيلة الدفع"),
        ("Espèces", "نقدًا"),
        ("Chèque", "صك"),
        ("Chèque n° {0}", "صك رقم {0}"),
        ("Numéro du chèque", "رقم الصك"),
        ("Date du paiement", "تاريخ الدفع"),
        ("Valider le paiement", "تأكيد الدفع"),
        ("Montant : {0} DA", "المبلغ: {0} دج"),
        ("Choisissez un moyen de paiement.", "اختر وسيلة الدفع."),
        ("Saisissez le numéro du chèque.", "أدخل رقم الصك."),
        ("Détail du paiement", "تفاصيل الدفع"),
        ("Informations, règlement et pièce jointe", "المعلومات والتسديد والمرفق"),
        ("← Retour", "← رجوع"),
        ("Période : {0}", "الفترة: {0}"),
        ("Créée le : {0}", "أنشئ في: {0}"),
        ("Note : {0}", "ملاحظة: {0}"),
        ("Pièce jointe", "المرفق"),
        ("Aucun scan joint", "لا يوجد مرفق"),
        ("Joint : {0}", "مرفق: {0}"),
        ("Validez le paiement avant de joindre le reçu.", "أكد الدفع قبل إرفاق الوصل."),
        ("Annuler ce paiement ?", "هل تريد إلغاء هذا الدفع؟"),
    };
}
