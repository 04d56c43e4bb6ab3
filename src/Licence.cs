using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeclarationDGI;

/// <summary>Infos de licence remontées au site (la vérification reste locale et hors-ligne).</summary>
public sealed record InfosLicence(string Statut, int Jours, string Edition, int Prolongations, string Titulaire);

/// <summary>État mémorisé : date de début d'essai et prolongations déjà appliquées.</summary>
public class EtatLicence
{
    public DateTime DebutEssai { get; set; }
    public List<int> Prolongations { get; set; } = new();
    public string Cle { get; set; } = "";
    public string Titulaire { get; set; } = "";

    // Anti-reculer-l'horloge : dernier instant connu, mémorisé dans l'état chiffré (miroir du fichier/registre d'état).
    public DateTime DernierTemps { get; set; }

    // Dernière remontée d'infos au site (limitée à 1/12 h).
    public DateTime DernierPing { get; set; }
}

/// <summary>
/// Fonctionnalités hors-ligne : essai 7 jours (×3 prolongations de 7 j) puis Basic/Pro
/// (clés <see cref="Cle"/> dérivées de la clé secrète). État dans %AppData%, en
/// miroir dans un chemin machine + une clé registre (survit à une réinstallation).
/// </summary>
public static class Licence
{
    /// <summary>
    /// This is the key for every activation key and extension code. Changing it invalidates all
    /// codes already issued.
    /// </summary>
    private const string Secret = "<LICENCE_HMAC_SECRET>";
    public const int JoursEssai = 7;
    public const int JoursParProlongation = 7;
    public const int MaxProlongations = 3;

    /// <summary>
    /// DPAPI entropy. Any change makes every stored copy unreadable, so Charger falls back to a
    /// fresh trial.
    /// </summary>
    private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("DigiFiscal|licence|v1");
    private static readonly object Verrou = new();
    private static EtatLicence? _etat;

    /// <summary>
    /// Must stay exactly 32 symbols, because Base32 indexes it with a 5-bit value.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 32 symboles, sans 0/1/I/O (distinction visuelle)

    /// <summary>Identifiant machine affiché sur l'écran de licence (stable, hors-ligne).</summary>
    public static string IdMachine => _id ??= CalculerId();
    private static string? _id;

    private static string CalculerId()
    {
        string mg = "";
        // The 64-bit registry view is opened so that a 32-bit process reads the same MachineGuid.
        // If it is missing, the id comes from the machine and domain names.
        try
        {
            using RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            mg = c?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        if (string.IsNullOrWhiteSpace(mg)) mg = Environment.MachineName + "|" + Environment.UserDomainName;
        // Only the first 8 bytes of SHA-256 are kept: 16 uppercase hex characters shown as four
        // groups of four. The prefix and the upper-casing are part of the hashed text, so changing
        // either changes the id and every key derived from it.
        string h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DIGIFISCAL|" + mg.Trim().ToUpperInvariant())), 0, 8);
        return h[..4] + "-" + h[4..8] + "-" + h[8..12] + "-" + h[12..16];
    }

    private static string Base32(byte[] bin)
    {
        var sb = new StringBuilder();
        int value = 0, bits = 0;
        foreach (byte b in bin)
        {
            // Masking to 16 bits keeps the int from overflowing. At most 12 pending bits are ever
            // read.
            value = ((value << 8) | b) & 0xFFFF;
            bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(value >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are zero-padded on the right. A 32-byte HMAC (256 bits) yields 52 symbols,
        // enough for the 20- and 16-character truncations.
        if (bits > 0) sb.Append(Alphabet[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// <summary>Code base32 tronqué à <paramref name="nbCaracteres"/>, par groupes de <paramref name="tailleGroupe"/> : ABCDE-FGHJK-…</summary>
    private static string Groupes(string message, int nbCaracteres, int tailleGroupe)
    {
        byte[] d = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message));
        string code = Base32(d)[..nbCaracteres];
        var g = new List<string>();
        // nbCaracteres must be a multiple of tailleGroupe, or the last slice runs past the end. 20
        // by 5 and 16 by 4 each give four groups.
        for (int i = 0; i < nbCaracteres; i += tailleGroupe) g.Add(code[i..(i + tailleGroupe)]);
        return string.Join("-", g);
    }

    /// <summary>Clé d'activation pour cette machine et l'édition demandée.</summary>
    public static string Cle(EditionLicence edition) =>
        Groupes("LIC|" + (edition == EditionLicence.Pro ? "PRO" : "BASIC") + "|" + IdMachine, 20, 5);

    /// <summary>Code de prolongation d'essai n°<paramref name="numero"/>, pour cette machine.</summary>
    public static string CodeProlongation(int numero) =>
        Groupes($"TRIAL-EXT-{IdMachine}-{numero}", 16, 4);

    /// <summary>
    /// Dashes, spaces and case are ignored, so "abcde fghjk" matches ABCDE-FGHJK.
    /// </summary>
    private static string Normaliser(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Comparaison à temps constant : la clé saisie est confrontée à des clés connues, un arrêt anticipé
    /// (<c>==</c>) ferait fuiter par le temps la longueur du préfixe correct. Encoding.ASCII.GetBytes
    /// (et non un accès direct à <c>char</c>) pour n'avoir jamais à gérer d'exception sur saisie Unicode.
    /// </summary>
    private static bool Egal(string a, string b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

    /// <summary>Édition active : clé Pro > clé Basic > aucune.</summary>
    private static EditionLicence EditionActive
    {
        get
        {
            string cle = Etat.Cle ?? "";
            // Each classification recomputes up to two HMACs, hence the cache keyed on the stored
            // string.
            if (_cleCache != cle) { _edCache = EditionDe(cle); _cleCache = cle; }
            return _edCache;
        }
    }

    // Mémoïsation : Statut, MaxSocietes, RegimeAutorise… passent par EditionActive à chaque appel ;
    // l'édition n'est recalculée que si la clé mémorisée change.
    private static string? _cleCache;
    private static EditionLicence _edCache;

    private static EditionLicence EditionDe(string cle)
    {
        string n = Normaliser(cle);
        if (n.Length == 0) return EditionLicence.Aucune;
        if (Egal(n, Normaliser(Cle(EditionLicence.Pro)))) return EditionLicence.Pro;
        if (Egal(n, Normaliser(Cle(EditionLicence.Basic)))) return EditionLicence.Basic;
        return EditionLicence.Aucune;
    }

    // ---------- État chiffré ----------
    private static string[] Fichiers => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeclarationDGI", "licence.dat"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZENTATIX", "DigiFiscal", "sys.dat")
    };
    private const string CleRegistre = @"Software\ZENTATIX\DigiFiscal";
    private const string ValeurRegistre = "Lic";

    private static EtatLicence? Lire(byte[] brut)
    {
        try
        {
            // LocalMachine scope: a copy taken from another machine fails to decrypt. Like any
            // corrupt or unparsable copy, it yields null and is ignored.
            return JsonSerializer.Deserialize<EtatLicence>(ProtectedData.Unprotect(brut, Entropie, DataProtectionScope.LocalMachine));
        }
        catch { return null; }
    }

    /// <summary>Lit les copies d'état existantes et garde la plus ancienne (anti-réinitialisation), avec la clé valable.</summary>
    private static EtatLicence Charger()
    {
        var trouves = new List<EtatLicence>();
        foreach (string p in Fichiers)
            try { if (File.Exists(p)) { EtatLicence? l = Lire(File.ReadAllBytes(p)); if (l != null) trouves.Add(l); } } catch { }
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(CleRegistre);
            if (k?.GetValue(ValeurRegistre) is string s) { EtatLicence? l = Lire(Convert.FromBase64String(s)); if (l != null) trouves.Add(l); }
        }
        catch { }

        var maintenant = DateTime.UtcNow;
        // With no readable copy, the trial starts now. Deleting only some copies does not restart
        // it, since the earliest remaining start wins.
        if (trouves.Count == 0) return new EtatLicence { DebutEssai = maintenant, DernierTemps = maintenant };

        // Anti-réinitialisation : essai le plus ancien, dernier temps connu le plus tardif, prolongations fusionnées.
        var fusion = new EtatLicence
        {
            DebutEssai = trouves.Min(t => t.DebutEssai),
            DernierTemps = trouves.Max(t => t.DernierTemps),
            DernierPing = trouves.Max(t => t.DernierPing)
        };
        // Extensions are merged across copies and deduplicated, so a number recorded in two copies
        // adds its days only once.
        fusion.Prolongations = trouves.SelectMany(t => t.Prolongations ?? new List<int>()).Distinct().OrderBy(x => x).ToList();
        // Titulaire : premier valide trouvé dans les copies.
        fusion.Titulaire = trouves.Select(t => t.Titulaire).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "";
        // Clé : préférer une licence Pro, sinon Basic, sinon aucune.
        List<string> cles = trouves.Select(t => t.Cle ?? "").ToList();
        // Keys are re-derived from this machine's id, so a stored key that does not match leaves
        // Cle empty.
        string meilleure = cles.FirstOrDefault(c => EditionDe(c) == EditionLicence.Pro)
                        ?? cles.FirstOrDefault(c => EditionDe(c) == EditionLicence.Basic)
                        ?? "";
        fusion.Cle = meilleure;
        return fusion;
    }

    private static void Sauver()
    {
        lock (Verrou)
        {
            if (_etat == null) return;
            var maintenant = DateTime.UtcNow;
            // DernierTemps only moves forward, so saving while the clock is set back keeps the
            // later instant.
            if (maintenant > _etat.DernierTemps) _etat.DernierTemps = maintenant;
            byte[] brut;
            // If encryption fails, nothing is written and earlier copies stay as they were.
            try { brut = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_etat), Entropie, DataProtectionScope.LocalMachine); }
            catch { return; }
            foreach (string p in Fichiers)
                try { Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllBytes(p, brut); } catch { }
            try
            {
                using RegistryKey k = Registry.CurrentUser.CreateSubKey(CleRegistre);
                k?.SetValue(ValeurRegistre, Convert.ToBase64String(brut));
            }
            catch { }
        }
    }

    /// <summary>À appeler une fois au démarrage : crée/fusionne l'état et l'écrit partout.</summary>
    public static void Initialiser()
    {
        // The state is merged first and then written everywhere, so every copy carries the
        // earliest trial start and all extensions.
        lock (Verrou) _etat = Charger();
        Sauver();
    }

    private static EtatLicence Etat
    {
        // This loads lazily when Initialiser was not called. Nothing is written until a later
        // Sauver.
        get { lock (Verrou) { _etat ??= Charger(); return _etat; } }
    }

    /// <summary>Vrai si l'horloge système a nettement reculé sous le dernier temps connu (essais trafiqués).</summary>
    public static bool HorlogeSuspecte =>
        DateTime.UtcNow < Etat.DernierTemps.AddHours(-24);

    public static int ProlongationsUtilisees => Etat.Prolongations.Count;

    public static int JoursRestants
    {
        get
        {
            // The clock counts as set back only when UtcNow is more than 24 h before DernierTemps.
            // The trial then reports 0 days, but an active key still takes precedence in Statut.
            if (HorlogeSuspecte) return 0;
            DateTime fin = Etat.DebutEssai.AddDays(JoursEssai + JoursParProlongation * Etat.Prolongations.Count);
            // Any partial day counts as a whole one. With 7 + 7 days, 13 days and one minute after
            // the start gives 1.
            return Math.Max(0, (int)Math.Ceiling((fin - DateTime.UtcNow).TotalDays));
        }
    }

    public static StatutLicence Statut
    {
        get
        {
            // A valid key is checked before the trial, so it overrides both the trial and a
            // suspect clock.
            if (EditionActive == EditionLicence.Pro) return StatutLicence.Pro;
            if (EditionActive == EditionLicence.Basic) return StatutLicence.Basic;
            return JoursRestants > 0 ? StatutLicence.Essai : StatutLicence.Expire;
        }
    }

    /// <summary>
    /// The setter trims the name and saves at once.
    /// </summary>
    public static string Titulaire { get => Etat.Titulaire ?? ""; set { Etat.Titulaire = (value ?? "").Trim(); Sauver(); } }

    public static string Libelle(StatutLicence s) => s switch
    {
        StatutLicence.Pro => "Édition Pro",
        StatutLicence.Basic => "Édition Basic",
        StatutLicence.Essai => "Période d'essai",
        _ => "Essai terminé"
    };

    public static bool ToutesFonctions => Statut is StatutLicence.Essai or StatutLicence.Pro;

    /// <summary>En lecture seule (impression/aperçu) : essai expiré, sans licence.</summary>
    public static bool LectureSeule => Statut == StatutLicence.Expire;

    /// <summary>L'édition Basic couvre les IFU et auto-entrepreneur, l'essai et Pro tous les régimes.</summary>
    public static bool RegimeAutorise(Regime r) =>
        ToutesFonctions || (Statut == StatutLicence.Basic && r is Regime.Forfaitaire or Regime.AutoEntrepreneur);

    // ---------- Périmètre des sociétés ----------

    /// <summary>Nombre de sociétés que la licence autorise sur ce poste.</summary>
    public static int MaxSocietes => Statut switch
    {
        StatutLicence.Basic => 1,
        StatutLicence.Expire => 0,
        _ => int.MaxValue
    };

    /// <summary>Vrai si <paramref name="c"/> fait partie des <see cref="MaxSocietes"/> premières (par ancienneté) autorisées sur ce poste.</summary>
    public static bool SocieteAutorisee(DonneesApp data, Contribuable? c)
    {
        if (c == null) return false;
        StatutLicence s = Statut;
        // Only Basic reaches the ranking below.
        if (s is StatutLicence.Pro or StatutLicence.Essai) return true;
        if (s == StatutLicence.Expire) return false;
        if (!RegimeAutorise(c.Regime)) return false;
        // Basic allows only the oldest company among the allowed regimes. Ties are broken by name
        // ignoring case, so the choice is stable. A company with an earlier DateCreation takes the
        // place of the current one.
        Contribuable? premiere = data.Societes.Where(x => RegimeAutorise(x.Regime)).OrderBy(x => x.DateCreation)
            .ThenBy(x => x.Nom, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        return premiere != null && premiere.Id == c.Id;
    }

    /// <summary>Valide une clé d'édition ou un code de prolongation saisi.</summary>
    public static (bool Ok, string Message) AppliquerCode(string? saisie)
    {
        string n = Normaliser(saisie ?? "");
        if (n.Length == 0) return (false, "Saisissez une clé d'activation ou un code de prolongation.");

        if (Egal(n, Normaliser(Cle(EditionLicence.Pro))))
        {
            // The canonical hyphenated key is stored, not the typed text.
            Etat.Cle = Cle(EditionLicence.Pro);
            Sauver();
            return (true, "Licence Pro activée : toutes les fonctionnalités sont disponibles. Merci !");
        }
        if (Egal(n, Normaliser(Cle(EditionLicence.Basic))))
        {
            // A Basic key never replaces an active Pro key.
            if (EditionActive == EditionLicence.Pro) return (false, "Une licence Pro est déjà active sur ce poste.");
            Etat.Cle = Cle(EditionLicence.Basic);
            Sauver();
            return (true, "Licence Basic activée (1 société, IFU et auto-entrepreneur). Merci !");
        }
        // Extension numbers run from 1 to MaxProlongations. Each is bound to this machine and can
        // be used once.
        for (int i = 1; i <= MaxProlongations; i++)
        {
            if (Egal(n, Normaliser(CodeProlongation(i))))
            {
                // Extensions are refused once any key is active.
                if (EditionActive != EditionLicence.Aucune) return (false, "Ce poste est déjà sous licence : la prolongation d'essai n'est plus nécessaire.");
                if (Etat.Prolongations.Contains(i)) return (false, "Ce code de prolongation a déjà été utilisé.");
                Etat.Prolongations.Add(i);
                Sauver();
                return (true, $"Essai prolongé de {JoursParProlongation} jours.");
            }
        }
        return (false, "Code invalide pour ce poste. Vérifiez la saisie et l'identifiant machine communiqué à ZENTATIX.");
    }

    // ---------- Remontée d'infos au site (best-effort, aucune donnée fiscale) ----------

    /// <summary>Ping dû : plus de 12 h depuis le dernier, ou horloge reculée sous le dernier ping.</summary>
    public static bool PingDu =>
        (DateTime.UtcNow - Etat.DernierPing).TotalHours >= 12 || Etat.DernierPing > DateTime.UtcNow;

    /// <summary>Marque une remontée tentée (même échouée) pour ne pas réessayer avant 12 h.</summary>
    public static void MarquerPing() { Etat.DernierPing = DateTime.UtcNow; Sauver(); }

    /// <summary>
    /// Jours is non-zero only during the trial, and Edition is empty outside Pro and Basic.
    /// </summary>
    public static InfosLicence InfosPing() => new(
        Statut == StatutLicence.Essai ? "essai" : Statut is StatutLicence.Pro or StatutLicence.Basic ? "licence" : "expire",
        Statut == StatutLicence.Essai ? JoursRestants : 0,
        Statut == StatutLicence.Pro ? "pro" : Statut == StatutLicence.Basic ? "basic" : "",
        Etat.Prolongations.Count, Etat.Titulaire ?? "");
}
