/*
 * Holds a text value with its alignment and a case count.
 */
namespace DeclarationDGI;

/// <summary>
/// When omitted, Align defaults to Gauche and Cases to 0.
/// </summary>
public record Ecriture(string Valeur, Alignement Align = Alignement.Gauche, int Cases = 0);
