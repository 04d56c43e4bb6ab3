namespace DeclarationDGI;

/// <summary>Alignement d'un texte dans sa zone du formulaire PDF.</summary>
public enum Alignement { Gauche, Droite, Centre }

/// <summary>Édition achetée (clé de licence).</summary>
public enum EditionLicence { Aucune, Basic, Pro }

/// <summary>État de la licence du poste.</summary>
public enum StatutLicence { Essai, Basic, Pro, Expire }

/// <summary>Rôle d'un utilisateur ; l'ordre est celui de la liste des rôles.</summary>
public enum Role { Administrateur, Comptable, Operateur }
