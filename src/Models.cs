using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeclarationDGI;

public enum Regime { Reel, ReelSimplifie, Forfaitaire, AutoEntrepreneur }

public static class RegimeExt
{
    /// <summary>
    /// The default arm covers Forfaitaire.
    /// </summary>
    public static string Libelle(this Regime r) => r switch
    {
        Regime.Reel => "Régime du réel",
        Regime.ReelSimplifie => "Réel simplifié",
        Regime.AutoEntrepreneur => "Auto-entrepreneur (IFU, minimum 10 000 DA)",
        _ => "Forfaitaire (IFU)"
    };
}

/// <summary>Fiche société (contribuable).</summary>
#pragma warning disable IDE1006
public class Contribuable
{
    /// <summary>
    /// Every new instance gets a fresh Id. Deserialization then replaces it with the saved one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Date only, at midnight, whereas Declaration.DateCreation keeps the time of day.
    /// </summary>
    public DateTime DateCreation { get; set; } = DateTime.Today; // ouverture de la fiche
    public string Nom { get; set; } = "";
    public string NIF { get; set; } = "";       // 15 chiffres
    public string NIS { get; set; } = "";
    public string Wilaya { get; set; } = "";
    public string Structure { get; set; } = ""; // inspection des impôts
    public string Recette { get; set; } = "";  // recette des impôts — rubrique 2.2 de G12 bis
    public string Commune { get; set; } = "";   // bureau de la recette des impôts
    public string BP { get; set; } = "";        // boîte postale
    public string Email { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string WhatsApp { get; set; } = "";
    public string VilleAr { get; set; } = "";
    public string CommuneAr { get; set; } = "";
    public string NIN { get; set; } = "";
    public string NumArticle { get; set; } = "";
    public string CodeActivite { get; set; } = "";
    public string Activite { get; set; } = "";
    public string DateDebutActivite { get; set; } = "";
    public string AdresseActivite { get; set; } = "";
    public string AdresseDomicile { get; set; } = "";
    public string Exoneration { get; set; } = "";
    public Regime Regime { get; set; } = Regime.Reel;
    /// <summary>Cases d'option portées sur le G12 (statut "Nouveau contribuable").</summary>
    public bool NouveauContribuable { get; set; }
    /// <summary>G12 — case « Vous n'avez plus aucune activité économique (clôturé) ».</summary>
    public bool Cloturee { get; set; }
    /// <summary>G12 — date de cessation (rubrique 5 « Regroupement »).</summary>
    public DateTime? DateCloture { get; set; }
    /// <summary>La société emploie-t-elle du personnel salarié ?</summary>
    public bool ASalaries { get; set; }
}
#pragma warning restore IDE1006

public class Parametres
{
    /// <summary>Copie indépendante des paramètres fiscaux (un barème versionné par déclaration).</summary>
    public Parametres Copie()
    {
        // A JSON round trip gives a deep copy of every public settable property, lists and
        // dictionaries included.
        var copie = JsonSerializer.Deserialize<Parametres>(JsonSerializer.Serialize(this))!;
        // The copy starts with no per-form offsets instead of inheriting the global ones.
        copie.DecalagesPdf = new(); // mise au point propre à chaque déclaration
        return copie;
    }

    public decimal TauxIfuProduction { get; set; } = 5;
    public decimal TauxIfuServices { get; set; } = 12;
    public decimal TauxIfuReduit { get; set; } = 0.5m; // taux spécial (bijouterie, promotion immobilière…)
    public decimal MinimumIfu { get; set; } = 30000;
    public decimal MinimumAutoEntrepreneur { get; set; } = 10000;
    public decimal PlafondIfu { get; set; } = 8000000;
    public decimal PlafondAutoEntrepreneur { get; set; } = 5000000;
    /// <summary>Taille de police du texte imprimé sur les formulaires PDF.</summary>
    public decimal TaillePolicePdf { get; set; } = 10.5m;
    public string UrlServeur { get; set; } = "https://updates.example/declaration/files";
    /// <summary>Fichier version.json publié sur le serveur de mise à jour.</summary>
    public string UrlMiseAJour { get; set; } = "https://updates.example/fiscal/version.json";

    /// <summary>Disposition des montants dans le tableau (true = chiffres à gauche de la
    /// colonne, comme sur les formulaires DGI ; false = montants calés à droite).</summary>
    public bool MontantsAGauche { get; set; } = true;

    /// <summary>Mise à jour automatique au démarrage (si une version plus récente existe).</summary>
    public bool MajAuto { get; set; } = true;

    /// <summary>Calage fin propre à chaque formulaire : le décalage constaté est
    /// enregistré ici et appliqué aux impressions.</summary>
    public Dictionary<string, double[]> DecalagesPdf { get; set; } = new();
}

public class LigneMontant
{
    public string Libelle { get; set; } = "";
    public string Famille { get; set; } = ""; // regroupe les lignes dues au même impôt (TCA, IFU…)
    /// <summary>
    /// When set, the amount is meant to come from Base and Taux rather than being typed in.
    /// </summary>
    public bool CalcParTaux { get; set; }
    public decimal Base { get; set; }
    public decimal Taux { get; set; }
    public decimal Montant { get; set; }
    public int Signe { get; set; } = 1; // 1 = en plus, -1 = déduction
    public decimal Prevu { get; set; }      // montant préétabli par la DGI (web services) pour la période
    public decimal PrevuExo { get; set; }   // préétabli soumis à l’exonération (préfixe @)
    public decimal Exonere { get; set; }    // part de la dette (ou du montant dû, à défaut) jugée exonérée par la DGI
}

/// <summary>
/// Déclaration fiscale d'une période (mois, trimestre ou année). Chaque déclaration est rattachée à une
/// société (Contribuable) et a son statut propre : Brouillon → Déposée → Payée.
/// </summary>
public class Declaration
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Copie des règles fiscales (taux, forfaits, minimums) figée à la création :
    /// les barèmes peuvent être modifiés sans altérer rétroactivement les déclarations.</summary>
    public Parametres? Regles { get; set; }
    public string Code { get; set; } = "";          // référence officielle de la déclaration (prochain bordereau)
    public string Periode { get; set; } = "";       // "MM/AAAA", "Tn/AAAA" ou "AAAA" — période redditionnelle du formulaire
    /// <summary>
    /// Includes the time of day, unlike Contribuable.DateCreation.
    /// </summary>
    public DateTime DateCreation { get; set; } = DateTime.Now;
    public Guid SocieteId { get; set; }
    public Regime Regime { get; set; }
    /// <summary>Paiement fractionné en tranches (réel simplifié).</summary>
    public bool Fractionne { get; set; }
    /// <summary>Nombre de tranches déjà payées (0..3) : seule la suivante peut être soldée.</summary>
    public int TranchesPayees { get; set; }
    public bool PaiementMinimum { get; set; }
    public decimal Total { get; set; }
    public string Statut { get; set; } = "Brouillon"; // Brouillon | Déposée | Payée
    public string Note { get; set; } = "";
    /// <summary>
    /// A missing property in the saved JSON leaves these lists empty rather than null.
    /// </summary>
    public List<LigneMontant> Lignes { get; set; } = new();
    public List<Justificatif> Justificatifs { get; set; } = new();
    public List<Reglement> Reglements { get; set; } = new();
}

/// <summary>Règlement de l'obligation (mode de paiement + référence du chèque + date).</summary>
public class Reglement
{
    public int Tranche { get; set; } // 1..3 = fractions du réel simplifié (0 = total annuel)
    public string Mode { get; set; } = ""; // "", "Espèces" ou "Chèque"
    public string NumeroCheque { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
}

/// <summary>Pièce jointe (tableaux, états comptables…) attachée à la déclaration.</summary>
public class Justificatif
{
    public int Tranche { get; set; } // 0 = déclaration, 1..3 = règlements de tranche
    public string Nom { get; set; } = "";
    public string Fichier { get; set; } = ""; // chemin relatif au dossier du projet
    public DateTime Date { get; set; } = DateTime.Now;
}

/// <summary>Données persistées : plusieurs sociétés, leurs déclarations et les utilisateurs.</summary>
public class DonneesApp
{
    /// <summary>
    /// As with Declaration, collections missing from older files stay as empty lists.
    /// </summary>
    public List<Contribuable> Societes { get; set; } = new();
    public Guid SocieteCouranteId { get; set; }
    public Parametres Parametres { get; set; } = new();
    public List<Declaration> Declarations { get; set; } = new();
    public List<Utilisateur> Utilisateurs { get; set; } = new();

    /// <summary>Règles fiscales d’une déclaration : un barème versionné, figé à la création.</summary>
    public Parametres ReglesDe(Declaration d) => d.Regles ??= Parametres.Copie();

    /// <summary>Ancien format mono-société : seulement lu pour la migration à l'ouverture.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Contribuable? Contribuable { get; set; }

    public bool ProtectionActive { get; set; }
}
