/*
 * Keeps the application's whole data set (companies, declarations with their amount lines, users,
 * settings) in an encrypted SQLite file, with its random key stored in a DPAPI-protected side
 * file. Charger is the read entry point: it converts an old donnees.json once, otherwise reads the
 * base through Lire, and in both cases passes the result through Migrer so older data gains a
 * company, links and rules. Enregistrer first takes a daily backup, then rewrites every row in one
 * transaction. Every connection comes from Ouvrir, which keys it with Cle before any statement,
 * and both paths bring the schema up to date with the idempotent column additions. Backups are raw
 * copies of the encrypted file, so Restaurer can only restore them with the same key file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace DeclarationDGI;

/// <summary>
/// Persistance locale des données (déclarations, sociétés, paramètres) dans une base
/// SQLite chiffrée :
///
///     %AppData%\DeclarationDGI\donnees.db   (base SQLite, chiffrée)
///     %AppData%\DeclarationDGI\cle.bin       (clé aléatoire de la base, protégée par DPAPI)
///
/// La clé est stockée chiffrée via l'API Windows DPAPI liée à l'utilisateur courant : le fichier
/// peut être copié à l'identique, il restera illisible hors de cette session Windows.
///
/// Avantages sur le JSON précédent : interrogation SQL (filtres, agrégations), vraies transactions
/// (plus de corruption possible à l'écriture), chiffrement pleine base, tables normalisées par
/// sociétés et lignes. Le schéma est versionné et migré automatiquement.
///
/// Le premier lancement migre un éventuel donnees.json existant (renommé .migre).
/// </summary>
public static class DataStore
{
    /// <summary>
    /// Set after the first native Init so later Ouvrir calls skip it; Ouvrir only sets it, and
    /// nothing resets it.
    /// </summary>
    private static bool _sqliteInit;

    /// <summary>
    /// Per-user roaming folder that holds the base, the key, the backups, the forms and the
    /// attachments.
    /// </summary>
    private static readonly string Dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeclarationDGI");

    /// <summary>
    /// The encrypted base that Ouvrir opens by default and that the backup methods copy as a whole
    /// file.
    /// </summary>
    public static string FichierDb => Path.Combine(Dossier, "donnees.db");
    /// <summary>
    /// Read only by Charger, and only while donnees.db does not exist yet; after conversion it is
    /// renamed with a .migre suffix.
    /// </summary>
    private static string FichierJsonAncien => Path.Combine(Dossier, "donnees.json");
    private static string FichierCle => Path.Combine(Dossier, "cle.bin");

    /// <summary>Formulaires officiels (PDF)</summary>
    public static string DossierFormulaires => Path.Combine(Dossier, "Formulaires");

    /// <summary>Sauvegardes rotatives de la base (une par jour, 30 conservées)</summary>
    public static string DossierSauvegardes => Path.Combine(Dossier, "Sauvegardes");

    /// <summary>Pièces justificatives, rangées par déclaration</summary>
    public static string DossierJustificatifs => Path.Combine(Dossier, "Justificatifs");

    /// <summary>Supprime le dossier des justificatifs d'une déclaration (silencieux en cas d'échec).</summary>
    public static void SupprimerJustificatifs(Guid declarationId)
    {
        try
        {
            // Each declaration's folder is named after its Guid in the default hyphenated form. It
            // is deleted recursively, and any I/O or permission error is swallowed.
            var dossier = Path.Combine(DossierJustificatifs, declarationId.ToString());
            if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
        }
        catch { }
    }

    /// <summary>
    /// Indented JSON is used for the settings, company, rules, attachment and payment columns.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    /// <summary>
    /// Dechiffrer checks for this prefix to tell DPAPI-wrapped content from plain bytes.
    /// </summary>
    private static readonly byte[] Magic = [0x44, 0x47, 0x49, 1]; // "DGI" + version 1

    /// <summary>
    /// Money values are TEXT columns written by D, so they come back as exact decimals through Dec
    /// and never as floating point. parametres is held to one row by CHECK (id = 1). lignes is
    /// keyed by (declaration_id, ordre). CREATE TABLE IF NOT EXISTS never alters an existing table,
    /// so later columns are added by the AjouterColonne methods.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS meta (cle TEXT PRIMARY KEY, valeur TEXT);
CREATE TABLE IF NOT EXISTS parametres (id INTEGER PRIMARY KEY CHECK (id = 1), json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS societes (
    id TEXT PRIMARY KEY, nom TEXT NOT NULL, nif TEXT, regime INTEGER NOT NULL, date_creation TEXT, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS declarations (
    id TEXT PRIMARY KEY, societe_id TEXT NOT NULL, code TEXT NOT NULL, regime INTEGER NOT NULL, periode TEXT,
    statut TEXT, total TEXT, fractionne INTEGER NOT NULL DEFAULT 0, date_creation TEXT, note TEXT, regles TEXT, paiement_min INTEGER NOT NULL DEFAULT 0, tranches_payees INTEGER NOT NULL DEFAULT 0, justificatifs TEXT, reglements TEXT);
CREATE TABLE IF NOT EXISTS lignes (
    declaration_id TEXT NOT NULL, ordre INTEGER NOT NULL, libelle TEXT, famille TEXT, signe INTEGER,
    calc_par_taux INTEGER, base TEXT, taux TEXT, montant TEXT, prevu TEXT, exo TEXT, pexo TEXT, PRIMARY KEY (declaration_id, ordre));
CREATE TABLE IF NOT EXISTS utilisateurs (
    id TEXT PRIMARY KEY, login TEXT NOT NULL UNIQUE COLLATE NOCASE, nom TEXT, role INTEGER NOT NULL, hash TEXT NOT NULL, sel TEXT NOT NULL,
    actif INTEGER NOT NULL DEFAULT 1, date_creation TEXT, derniere_connexion TEXT);
CREATE INDEX IF NOT EXISTS ix_decl_societe ON declarations (societe_id, periode);";

    // ---- Clé de chiffrement liée à l'utilisateur (DPAPI) ----------------------------------------

    private static string Cle()
    {
        // The first call creates the key file, and every later call reads that same file. If
        // cle.bin is deleted while donnees.db exists, a new key is generated, and the existing
        // base and its backups can no longer be opened.
        Directory.CreateDirectory(Dossier);
        if (File.Exists(FichierCle))
            return Encoding.UTF8.GetString(Dechiffrer(File.ReadAllBytes(FichierCle)));
        // 32 random bytes become 64 hex characters, and that text is the SQLite3MC password. It is
        // DPAPI-protected for the current Windows user, so under another user Unprotect throws.
        var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // The file holds the Magic prefix followed by the DPAPI blob of the hex text. The returned
        // value is that hex text, used directly as the password.
        File.WriteAllBytes(FichierCle, Chiffrer(Encoding.UTF8.GetBytes(hex)));
        return hex;
    }
    /// <summary>
    /// Prepends the 4-byte Magic marker to the DPAPI output so Dechiffrer can recognise it later.
    /// </summary>
    private static byte[] Chiffrer(byte[] clair) => Magic.Concat(
        ProtectedData.Protect(clair, null, DataProtectionScope.CurrentUser)).ToArray();
    /// <summary>
    /// Input of 4 bytes or fewer, or input without the marker, is returned unchanged. This lets a
    /// plain UTF-8 donnees.json be read through the same path as a protected one.
    /// </summary>
    private static byte[] Dechiffrer(byte[] b) =>
        b.Length > 4 && b.Take(4).SequenceEqual(Magic)
            ? ProtectedData.Unprotect(b[4..], null, DataProtectionScope.CurrentUser) : b;

    // ---- Connexion & conversions décimales invariables ------------------------------------------

    private static SqliteConnection Ouvrir(string chemin = null)
    {
        // Init native de SQLite3MC : différée ici, au premier accès RÉEL à la base, pour ne pas
        // charger la bibliothèque native au simple démarrage de l'application.
        if (!_sqliteInit) { SQLitePCL.Batteries_V2.Init(); _sqliteInit = true; }
        // The folder must exist before SQLite can create donnees.db on the first save.
        Directory.CreateDirectory(Dossier);
        // With pooling off, disposing a connection really closes the file. Charger, SauvegardeAuto
        // and Restaurer copy or move donnees.db right after a connection is disposed, so this
        // matters.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = chemin ?? FichierDb,
            Pooling = false,
        }.ToString());
        // The connection is opened here with no password in its string; the key is applied just
        // below through the raw handle.
        c.Open();
        // The key goes in before any statement: SQLite3MC reads the file at the first one, and
        // the connection string's Password runs a query before keying (an existing base then fails).
        SqliteException.ThrowExceptionForRC(SQLitePCL.raw.sqlite3_key(c.Handle, Encoding.UTF8.GetBytes(Cle())), c.Handle);
        // The caller owns the returned connection and must dispose it.
        return c;
    }
    /// <summary>
    /// Parameters are given as (name, value) pairs; a null value is bound as DBNull so the column
    /// receives SQL NULL. t may be null for statements outside a transaction.
    /// </summary>
    private static void Exec(SqliteConnection c, SqliteTransaction t, string sql, params (string, object)[] p)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = t; cmd.CommandText = sql;
        foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        // Microsoft.Data.Sqlite runs every statement in CommandText, which is how the
        // multi-statement Schema runs through a single call.
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Invariant culture always writes a dot as the decimal separator, e.g. 1234.5m becomes
    /// "1234.5" on any Windows locale.
    /// </summary>
    private static string D(decimal v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Reverse of D. NULL gives an empty string, which fails to parse and yields 0, as does any
    /// other unparseable text.
    /// </summary>
    private static decimal Dec(object v) =>
        decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>
    /// RoundtripKind restores the Kind written by the "o" format. NULL or unparseable text falls
    /// back to the current local time.
    /// </summary>
    private static DateTime Dt(object v) =>
        DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.Now;

    /// <summary>Ajoute la colonne « prevu » aux lignes des données antérieures (idempotent).</summary>
    private static void AjouterColonnePrevu(SqliteConnection c)
    {
        // Any SqliteException is taken to mean the column already exists. That includes bases
        // created by the current Schema, which already has the column.
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "ALTER TABLE lignes ADD COLUMN prevu TEXT";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    /// <summary>Ajoute la colonne « exo » (détail des exonérations) aux lignes des données antérieures (idempotent).</summary>
    private static void AjouterColonneExo(SqliteConnection c)
    {
        // Same pattern: the ALTER fails harmlessly when exo is already there.
        try { using var cmd = c.CreateCommand(); cmd.CommandText = "ALTER TABLE lignes ADD COLUMN exo TEXT"; cmd.ExecuteNonQuery(); }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    /// <summary>Ajoute la colonne « pexo » (prévu des exonérations) aux lignes antérieures (idempotent).</summary>
    private static void AjouterColonnePrevuExo(SqliteConnection c)
    {
        // Same pattern, for the pexo column.
        try { using var cmd = c.CreateCommand(); cmd.CommandText = "ALTER TABLE lignes ADD COLUMN pexo TEXT"; cmd.ExecuteNonQuery(); }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    /// <summary>Ajoute la colonne du paiement minimum de perception aux déclarations antérieures.</summary>
    private static void AjouterColonnePaiementMin(SqliteConnection c)
    {
        // The NOT NULL DEFAULT 0 clause lets SQLite add the column to a table that already has
        // rows, which then read as 0.
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "ALTER TABLE declarations ADD COLUMN paiement_min INTEGER NOT NULL DEFAULT 0";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    /// <summary>Ajoute le compteur de tranches payées aux déclarations antérieures.</summary>
    private static void AjouterColonneTranches(SqliteConnection c)
    {
        // Existing declarations get 0 tranches paid through the column default.
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "ALTER TABLE declarations ADD COLUMN tranches_payees INTEGER NOT NULL DEFAULT 0";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    /// <summary>Ajoute la colonne des justificatifs (JSON) aux déclarations antérieures.</summary>
    private static void AjouterColonneJustificatifs(SqliteConnection c)
    {
        // Older rows get NULL here, which Lire leaves as the declaration's default list.
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "ALTER TABLE declarations ADD COLUMN justificatifs TEXT";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    /// <summary>Ajoute la colonne du journal des règlements (JSON) aux déclarations antérieures.</summary>
    private static void AjouterColonneReglements(SqliteConnection c)
    {
        // Older rows get NULL here, which Lire also treats as no payments.
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "ALTER TABLE declarations ADD COLUMN reglements TEXT";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException) { /* colonne déjà présente */ }
    }

    // ---- Chargement ------------------------------------------------------------------------------

    public static DonneesApp Charger()
    {
        // Each path returns data that has passed through Migrer exactly once, so callers always
        // get at least one company and a valid current company id.
        try
        {
            if (!File.Exists(FichierDb) && File.Exists(FichierJsonAncien))
            {
                // A JSON file without the Magic prefix is used as-is, so both plain and
                // DPAPI-protected legacy files are accepted.
                var bytes = Dechiffrer(File.ReadAllBytes(FichierJsonAncien));
                var json = Encoding.UTF8.GetString(bytes);
                var ancien = Migrer(JsonSerializer.Deserialize<DonneesApp>(json) ?? new DonneesApp());
                // Enregistrer creates and keys donnees.db. Its automatic backup does nothing here
                // because the base file does not exist yet.
                Enregistrer(ancien);
                // The rename comes after a successful save, so a failed conversion leaves the JSON
                // in place for the next start.
                File.Move(FichierJsonAncien, FichierJsonAncien + ".migre", overwrite: true);
                return ancien;
            }
            // When neither file exists, this is skipped and a new, migrated data set is returned
            // below.
            if (File.Exists(FichierDb))
                return Migrer(Lire());
        }
        catch (Exception ex)
        {
            // Base illisible : on met de côté pour ne rien perdre.
            try
            {
                // The timestamp down to the second gives each unreadable base its own file name
                // next to donnees.db.
                var mis = Path.Combine(Dossier, $"donnees_illisible_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                // Moving the file away means the next save starts a new base instead of failing on
                // the same one again.
                if (File.Exists(FichierDb)) File.Move(FichierDb, mis, overwrite: true);
                Loc.Box(
                    $"La base de données est illisible ({ex.Message}).\n\n" +
                    $"Elle a été mise de côté :\n{mis}\n\nRestaurez une sauvegarde depuis Paramètres.",
                    "DigiFiscal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }
        // Reached on a first run or after a failure, so the caller still gets one default company
        // and default settings.
        return Migrer(new DonneesApp());
    }

    /// <summary>
    /// Brings the schema up to date, then reads settings, current company, companies, declarations,
    /// lines and users in that order. Lines are attached through an id index built while reading
    /// the declarations.
    /// </summary>
    private static DonneesApp Lire()
    {
        var d = new DonneesApp();
        using var cx = Ouvrir();
        // The schema is created inside a transaction. The column additions then run one by one
        // outside it, since each may fail on its own.
        using (var tx = cx.BeginTransaction()) { Exec(cx, tx, Schema); tx.Commit(); }
        AjouterColonnePrevu(cx);
        AjouterColonneExo(cx);
        AjouterColonnePrevuExo(cx);
        AjouterColonnePaiementMin(cx);
        AjouterColonneTranches(cx);
        AjouterColonneJustificatifs(cx);
        AjouterColonneReglements(cx);

        using (var q = cx.CreateCommand())
        {
            // The CHECK constraint allows at most this single row; with no row, d keeps its
            // default Parametres.
            q.CommandText = "SELECT json FROM parametres WHERE id = 1";
            if (q.ExecuteScalar() is string pj)
                d.Parametres = JsonSerializer.Deserialize<Parametres>(pj) ?? new Parametres();

            q.CommandText = "SELECT valeur FROM meta WHERE cle = 'societe_courante'";
            // A missing or non-Guid value leaves SocieteCouranteId at its default; Migrer then
            // corrects it.
            if (q.ExecuteScalar() is string sc && Guid.TryParse(sc, out var g)) d.SocieteCouranteId = g;

            // date_creation holds round-trip "o" text, so text order follows time order for values
            // of the same Kind; nom breaks ties.
            q.CommandText = "SELECT json FROM societes ORDER BY date_creation, nom";
            using (var r = q.ExecuteReader())
                while (r.Read()) d.Societes.Add(JsonSerializer.Deserialize<Contribuable>(r.GetString(0))!);
        }

        // Maps each declaration id to its object so the separate lignes query can attach rows
        // without a nested query.
        var index = new Dictionary<Guid, Declaration>();
        using (var q = cx.CreateCommand())
        {
            q.CommandText = "SELECT id, societe_id, code, regime, periode, statut, total, fractionne, " +
                            "date_creation, note, regles, paiement_min, tranches_payees, justificatifs, reglements FROM declarations ORDER BY date_creation";
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                // Nullable columns get defaults: an empty period and note, the status "Brouillon",
                // 0 tranches, and null rules, which Migrer later fills in.
                var dec = new Declaration
                {
                    Id = Guid.Parse(r.GetString(0)),
                    SocieteId = Guid.Parse(r.GetString(1)),
                    Code = r.GetString(2),
                    Regime = (Regime)r.GetInt32(3),
                    Periode = r.IsDBNull(4) ? "" : r.GetString(4),
                    Statut = r.IsDBNull(5) ? "Brouillon" : r.GetString(5),
                    Total = Dec(r.GetValue(6)),
                    Fractionne = r.GetInt32(7) != 0,
                    DateCreation = Dt(r.GetValue(8)),
                    Note = r.IsDBNull(9) ? "" : r.GetString(9),
                    Regles = r.IsDBNull(10) ? null : JsonSerializer.Deserialize<Parametres>(r.GetString(10)),
                    PaiementMinimum = !r.IsDBNull(11) && r.GetInt32(11) != 0,
                    TranchesPayees = r.IsDBNull(12) ? 0 : r.GetInt32(12),
                };
                // Malformed attachment or payment JSON gives an empty list for that declaration
                // instead of aborting the whole load.
                try { if (!r.IsDBNull(13)) dec.Justificatifs = JsonSerializer.Deserialize<List<Justificatif>>(r.GetString(13)) ?? new(); }
                catch { dec.Justificatifs = new(); }
                try { if (!r.IsDBNull(14)) dec.Reglements = JsonSerializer.Deserialize<List<Reglement>>(r.GetString(14)) ?? new(); }
                catch { dec.Reglements = new(); }
                // If two rows share an id, the later one replaces the earlier in the index, so
                // lines go to the later object.
                index[dec.Id] = dec;
                d.Declarations.Add(dec);
            }
        }

        using (var q = cx.CreateCommand())
        {
            // The order by declaration and then ordre rebuilds each declaration's lines in the
            // order Enregistrer numbered them.
            q.CommandText = "SELECT declaration_id, libelle, famille, signe, calc_par_taux, base, taux, montant, prevu, exo, pexo " +
                            "FROM lignes ORDER BY declaration_id, ordre";
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                var id = Guid.Parse(r.GetString(0));
                // Lines whose declaration_id matches no declaration row are skipped.
                if (!index.TryGetValue(id, out var dec)) continue;
                // NULL in prevu, exo or pexo, which is what rows that predate those columns hold,
                // reads as 0.
                dec.Lignes.Add(new LigneMontant
                {
                    Libelle = r.IsDBNull(1) ? "" : r.GetString(1),
                    Famille = r.IsDBNull(2) ? "" : r.GetString(2),
                    Signe = r.GetInt32(3),
                    CalcParTaux = r.GetInt32(4) != 0,
                    Base = Dec(r.GetValue(5)),
                    Taux = Dec(r.GetValue(6)),
                    Montant = Dec(r.GetValue(7)),
                    Prevu = r.IsDBNull(8) ? 0 : Dec(r.GetValue(8)),
                    Exonere = r.IsDBNull(9) ? 0 : Dec(r.GetValue(9)),
                    PrevuExo = r.IsDBNull(10) ? 0 : Dec(r.GetValue(10)),
                });
            }
        }

        using (var q = cx.CreateCommand())
        {
            // Users are listed by display name; Hash and Sel are copied as stored text.
            q.CommandText = "SELECT id, login, nom, role, hash, sel, actif, date_creation, derniere_connexion " +
                            "FROM utilisateurs ORDER BY nom";
            using var r = q.ExecuteReader();
            while (r.Read())
                d.Utilisateurs.Add(new Utilisateur
                {
                    Id = Guid.Parse(r.GetString(0)),
                    Login = r.GetString(1),
                    NomComplet = r.IsDBNull(2) ? "" : r.GetString(2),
                    Role = (Role)r.GetInt32(3),
                    Hash = r.GetString(4),
                    Sel = r.GetString(5),
                    Actif = r.GetInt32(6) != 0,
                    DateCreation = Dt(r.GetValue(7)),
                    DerniereConnexion = r.IsDBNull(8) ? null : Dt(r.GetValue(8)),
                });
        }

        using (var q = cx.CreateCommand())
        {
            q.CommandText = "SELECT valeur FROM meta WHERE cle = 'protection'";
            // A missing 'protection' key falls back to the user count: for example, a base with
            // two users and no key loads with protection on.
            d.ProtectionActive = q.ExecuteScalar() is string pv ? pv == "1" : d.Utilisateurs.Count > 0;
        }
        return d;
    }

    // ---- Migration (versions antérieures du JSON) ------------------------------------------------

    private static DonneesApp Migrer(DonneesApp d)
    {
        // After this step, Societes has at least one entry, which makes the later uses of
        // Societes[0] valid.
        if (d.Societes.Count == 0)   // compatibilité ≤ 1.0 : un seul contribuable
            d.Societes.Add(d.Contribuable ?? new Contribuable { Nom = "Ma société" });
        // The single legacy contribuable is cleared so that only the Societes list is carried
        // forward and saved.
        d.Contribuable = null;
        // Only a value of exactly 15 000 000 is rewritten to 8 000 000; any other value is kept.
        if (d.Parametres.PlafondIfu == 15_000_000m) d.Parametres.PlafondIfu = 8_000_000m;

        // A current id matching no company, including an empty Guid, falls back to the first
        // company.
        if (!d.Societes.Any(x => x.Id == d.SocieteCouranteId))
            d.SocieteCouranteId = d.Societes[0].Id;

        // Versions antérieures : un contribuable embauchant de la main-d'œuvre avait forcément
        // des G50 ter ; le drapeau taxes-sur-salaires n'existe pas, on le déduit de l'historique.
        foreach (var s in d.Societes)
            if (!s.ASalaries
                && d.Declarations.Any(x => x.Code == "G50 ter"
                    && (x.SocieteId == s.Id || (x.SocieteId == Guid.Empty && s == d.Societes[0]))))
                s.ASalaries = true;

        // Déclarations (versions antérieures) : rattachement à la société courante + règles intégrées.
        foreach (var dec in d.Declarations)
        {
            // This runs after the ASalaries pass above, which is why that pass treats an empty
            // SocieteId as belonging to the first company.
            if (dec.SocieteId == Guid.Empty) dec.SocieteId = d.Societes[0].Id;
            // A declaration without its own rules receives d.Parametres.Copie(); those with stored
            // rules keep them.
            dec.Regles ??= d.Parametres.Copie();
            // The same 15 000 000 to 8 000 000 rewrite as for the global settings, applied to each
            // declaration's rules.
            if (dec.Regles.PlafondIfu == 15_000_000m) dec.Regles.PlafondIfu = 8_000_000m;
        }
        return d;
    }

    // ---- Écriture (transactionnelle : tout ou rien) ----------------------------------------------

    public static void Enregistrer(DonneesApp d)
    {
        // Saves a full snapshot, not a set of changes: every table is emptied and refilled from d.
        Directory.CreateDirectory(Dossier);
        // Runs before the connection opens and the rows change, so the day's automatic backup
        // holds the base as it was before this save.
        SauvegardeAuto();
        using var cx = Ouvrir();
        // The schema is created outside the transaction so the column additions below can run and
        // fail on their own before the rewrite starts.
        Exec(cx, null, Schema);
        AjouterColonnePrevu(cx);
        AjouterColonneExo(cx);
        AjouterColonnePrevuExo(cx);
        AjouterColonnePaiementMin(cx);
        AjouterColonneTranches(cx);
        AjouterColonneJustificatifs(cx);
        AjouterColonneReglements(cx);
        // If any insert throws, for example two logins differing only in case against the UNIQUE
        // NOCASE column, t is disposed without Commit and the earlier contents remain.
        using var t = cx.BeginTransaction();
        // Table names come from this fixed list, which is why they are interpolated rather than
        // bound as parameters.
        foreach (var tab in new[] { "lignes", "declarations", "utilisateurs", "societes", "parametres", "meta" })
            Exec(cx, t, $"DELETE FROM {tab}");
        // Writes three meta rows: the current company, a schema marker of '1', and the protection
        // flag as "1" or "0".
        Exec(cx, t, "INSERT INTO meta (cle, valeur) VALUES ('societe_courante', @v), ('schema', '1'), ('protection', @p)",
            ("@v", d.SocieteCouranteId.ToString()), ("@p", d.ProtectionActive ? "1" : "0"));
        Exec(cx, t, "INSERT INTO parametres (id, json) VALUES (1, @j)", ("@j", JsonSerializer.Serialize(d.Parametres, Opts)));
        // Dates use the round-trip "o" format that Dt parses with RoundtripKind; a null last login
        // becomes SQL NULL through Exec.
        foreach (var u in d.Utilisateurs)
            Exec(cx, t, "INSERT INTO utilisateurs (id, login, nom, role, hash, sel, actif, date_creation, derniere_connexion) " +
                        "VALUES (@id, @l, @n, @r, @h, @s, @a, @dc, @dn)",
                ("@id", u.Id.ToString()), ("@l", u.Login), ("@n", u.NomComplet ?? ""), ("@r", (int)u.Role),
                ("@h", u.Hash), ("@s", u.Sel), ("@a", u.Actif ? 1 : 0),
                ("@dc", u.DateCreation.ToString("o")), ("@dn", u.DerniereConnexion?.ToString("o")));
        // The full object goes in the json column, which Lire reads back; the separate columns
        // keep name, NIF, regime and date available to SQL.
        foreach (var s in d.Societes)
            Exec(cx, t, "INSERT INTO societes (id, nom, nif, regime, date_creation, json) VALUES (@id, @nom, @nif, @reg, @dc, @j)",
                ("@id", s.Id.ToString()), ("@nom", s.Nom ?? ""), ("@nif", s.NIF ?? ""), ("@reg", (int)s.Regime),
                ("@dc", s.DateCreation.ToString("o")), ("@j", JsonSerializer.Serialize(s, Opts)));
        // Empty or null attachment and payment lists are stored as NULL rather than "[]".
        foreach (var dec in d.Declarations)
        {
            Exec(cx, t,
                "INSERT INTO declarations (id, societe_id, code, regime, periode, statut, total, fractionne, date_creation, note, regles, paiement_min, tranches_payees, justificatifs, reglements) " +
                "VALUES (@id, @soc, @code, @reg, @per, @st, @tot, @fr, @dc, @note, @regles, @pm, @tp, @jf, @rg)",
                ("@id", dec.Id.ToString()), ("@soc", dec.SocieteId.ToString()), ("@code", dec.Code), ("@reg", (int)dec.Regime),
                ("@per", dec.Periode ?? ""), ("@st", dec.Statut ?? ""), ("@tot", D(dec.Total)), ("@fr", dec.Fractionne ? 1 : 0),
                ("@dc", dec.DateCreation.ToString("o")), ("@note", dec.Note ?? ""),
                ("@regles", dec.Regles == null ? null : JsonSerializer.Serialize(dec.Regles, Opts)), ("@pm", dec.PaiementMinimum ? 1 : 0), ("@tp", dec.TranchesPayees), ("@jf", dec.Justificatifs == null || dec.Justificatifs.Count == 0 ? null : JsonSerializer.Serialize(dec.Justificatifs, Opts)), ("@rg", dec.Reglements == null || dec.Reglements.Count == 0 ? null : JsonSerializer.Serialize(dec.Reglements, Opts)));
            // Line order is saved as its index, so for a declaration with three lines ordre takes
            // the values 0, 1 and 2, unique under the (declaration_id, ordre) key.
            for (int i = 0; i < dec.Lignes.Count; i++)
            {
                var l = dec.Lignes[i];
                // Each decimal goes through D, so Base, Taux, Montant, Prevu, Exonere and PrevuExo
                // are stored as invariant text.
                Exec(cx, t,
                    "INSERT INTO lignes (declaration_id, ordre, libelle, famille, signe, calc_par_taux, base, taux, montant, prevu, exo, pexo) " +
                    "VALUES (@d, @o, @lib, @fam, @sg, @cpt, @b, @tx, @m, @pv, @ex, @px)",
                    ("@d", dec.Id.ToString()), ("@o", i), ("@lib", l.Libelle ?? ""), ("@fam", l.Famille ?? ""),
                    ("@sg", l.Signe), ("@cpt", l.CalcParTaux ? 1 : 0), ("@b", D(l.Base)), ("@tx", D(l.Taux)),
                    ("@m", D(l.Montant)), ("@pv", D(l.Prevu)), ("@ex", D(l.Exonere)), ("@px", D(l.PrevuExo)));
            }
        }
        // Only this commit makes the deletes and inserts visible; until then readers of the file
        // see the previous data.
        t.Commit();
    }

    // ---- Sauvegardes rotatives (une par jour, 30 conservées) -------------------------------------

    private static void SauvegardeAuto()
    {
        // Nothing to back up before the very first save.
        if (!File.Exists(FichierDb)) return;
        Directory.CreateDirectory(DossierSauvegardes);
        // One file per calendar day, named yyyyMMdd so that name order is also date order.
        var fichier = Path.Combine(DossierSauvegardes, $"auto_{DateTime.Now:yyyyMMdd}.bak");
        // An existing file for the day is not replaced, so it keeps the state from before the
        // first save of that day.
        if (!File.Exists(fichier)) File.Copy(FichierDb, fichier);
        // Only auto_ files are pruned. Sorted newest first by name, all but 30 are deleted, e.g.
        // with 31 files the oldest goes. A file that cannot be deleted is skipped.
        foreach (var f in new DirectoryInfo(DossierSauvegardes).GetFiles("auto_*.bak")
                     .OrderByDescending(f => f.Name).Skip(30))
            try { f.Delete(); } catch { }
    }

    /// <summary>Sauvegarde manuelle datée (conservée indéfiniment).</summary>
    public static void SauvegarderMaintenant(string etiquette = "manuel")
    {
        // Returns without doing anything if the base has never been saved.
        if (!File.Exists(FichierDb)) return;
        Directory.CreateDirectory(DossierSauvegardes);
        // The label and a timestamp to the second form the name; two calls in the same second with
        // the same label overwrite each other.
        File.Copy(FichierDb,
            Path.Combine(DossierSauvegardes, $"{etiquette}_{DateTime.Now:yyyyMMdd_HHmmss}.bak"), overwrite: true);
    }

    /// <summary>
    /// Lists automatic and manual backups together, newest write first, or an empty list if the
    /// folder does not exist.
    /// </summary>
    public static List<FileInfo> ListeSauvegardes()
        => Directory.Exists(DossierSauvegardes)
            ? new DirectoryInfo(DossierSauvegardes).GetFiles("*.bak").OrderByDescending(f => f.LastWriteTime).ToList()
            : new();

    /// <summary>Restaure une sauvegarde (vérifie qu'elle s'ouvre correctement) après en avoir fait une copie de sécurité.</summary>
    public static void Restaurer(FileInfo sauvegarde)
    {
        // Opening the backup with the current key and querying it throws on a wrong key or a
        // damaged file. In that case nothing below runs and the current base is untouched.
        using (var probe = Ouvrir(sauvegarde.FullName))   // vérifie (clé + déchiffrement)
        using (var c = probe.CreateCommand()) { c.CommandText = "SELECT COUNT(*) FROM societes"; c.ExecuteScalar(); }
        // The current base is copied under the avant_restauration label before it is replaced, so
        // the restore itself can be undone.
        SauvegarderMaintenant("avant_restauration");
        // Overwrites the file as it is; the next Charger reads it and Lire brings its schema up to
        // date.
        File.Copy(sauvegarde.FullName, FichierDb, overwrite: true);
    }
}
