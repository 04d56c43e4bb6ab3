namespace DeclarationDGI;

/// <summary>
/// Un formulaire administratif publié par la DGI, avec le régime d'impôt sur lequel il porte.
/// </summary>
/// <param name="Code">Code court, utilisé aussi pour le nom de fichier.</param>
/// <param name="Intitule">Désignation officielle au catalogue</param>
/// <param name="Periodicite">Rythme de dépôt indicatif.</param>
/// <param name="Regimes">Régimes d'imposition concernés (vide = sans objet particulier).</param>
/// <param name="UrlPdf">Lien direct du formulaire vierge sur le site de la DGI (null si pas de lien direct connu).</param>
/// <param name="Gere">True si l'application sait aujourd'hui générer/remplir ce formulaire.</param>
public record Formulaire(
    string Code,
    string Intitule,
    string Periodicite,
    Regime[] Regimes,
    string? UrlPdf,
    bool Gere)
{
    /// <summary>
    /// Spaces become underscores and accents are kept. "G12 bis" gives G12_bis.pdf. Two forms with
    /// the same Code would share one file.
    /// </summary>
    public string NomFichier => Code.Replace(' ', '_') + ".pdf";
}

/// <summary>
/// Catalogue des formulaires rapportés depuis le site de la DGI
/// («Formulaires de déclaration» — https://www.mfdgi.gov.dz/fr/espace-telechargements/formulaires-declaration).
/// </summary>
public static class Catalogue
{
    public const string PageDgi = "https://www.mfdgi.gov.dz/fr/espace-telechargements/formulaires-declaration";

    private const string Base = "https://www.mfdgi.gov.dz/files/521/Formulaires-de-declaration/";

    /// <summary>
    /// Lists every Regime value. A new regime must also be added here to appear under forms meant
    /// for all regimes.
    /// </summary>
    private static readonly Regime[] Tous = [Regime.Reel, Regime.ReelSimplifie, Regime.Forfaitaire, Regime.AutoEntrepreneur];
    private static readonly Regime[] Reels = [Regime.Reel, Regime.ReelSimplifie];
    /// <summary>
    /// Auto-entrepreneurs fall under IFU, so they share the flat-rate forms.
    /// </summary>
    private static readonly Regime[] Forfait = [Regime.Forfaitaire, Regime.AutoEntrepreneur];

    /// <summary>
    /// Formulaires connus, dans l'ordre d'affichage.
    /// </summary>
    public static readonly List<Formulaire> Liste = new()
    {
        new("G8", "Déclaration d'existence (ouverture du dossier fiscal)",
            "À l'ouverture (30 jours)", Tous,
            Base + "39/GN-08", false),
        new("G50", "Bordereau avis de versement (TVA, retenues, acomptes, TLS…)",
            "Mensuelle (réel) · Trimestrielle (réel simplifié)", Reels,
            Base + "68/GN50--SI-jibayatic", true),
        new("G4", "Déclaration annuelle IBS / liasse fiscale",
            "Annuelle", Reels, null, false),
        new("État 104", "Relevé détaillé des ventes en gros",
            "Annuelle (avant le 30 avril)", Reels, null, false),
        new("G12", "IFU : déclaration prévisionnelle du chiffre d'affaires",
            "Annuelle", Forfait,
            Base + "44/GN-12-Previsionelle---2025", true),
        new("G12 bis", "IFU : déclaration définitive du chiffre d'affaires",
            "Annuelle (avant le 20 janvier)", Forfait,
            Base + "47/GN-12-Bis-definitive---2025", true),
        new("G50 ter", "IRG/salaires de l'employeur à l'IFU (avis de versement)",
            "Trimestrielle (20 avril, juillet, octobre, janvier)", Forfait, null, true),
    };
}
