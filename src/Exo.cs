namespace DeclarationDGI.Data;

/// <summary>Exonérations IFU (ANADE, CNAC, ANGEM, artisanat, autres) et case cochée sur la G12 / G12 bis.</summary>
public static class Exo
{
    /// <summary>Codes enregistrés dans <see cref="Contribuable.Exoneration"/>, dans l'ordre de <see cref="Libelles"/>.</summary>
    public static readonly string[] Codes = { "", "ANADE", "CNAC", "ANGEM", "ARTISANAT", "AUTRES" };

    /// <summary>Libellés de la liste « Activité exonérée ».</summary>
    public static readonly string[] Libelles = { "Aucune", "ANADE (ex-ANSEJ)", "CNAC", "ANGEM", "Exonération des activités artisanales", "Autres exonérations" };

    /// <summary>
    /// Case d'exonération de la société sur la G12 et la G12 bis de l'année, null sans exonération.
    /// The company stores no exoneration dates, so the chosen code holds for every year.
    /// </summary>
    public static string? CaseFormulaire(Contribuable c, int annee) =>
        Array.IndexOf(Codes, c.Exoneration) > 0 ? c.Exoneration : null;
}
