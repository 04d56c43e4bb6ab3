/*
 * Holds the user accounts, password hashing and the rights tied to each role. MotsDePasse stores
 * each password as a random 16-byte salt and a 32-byte PBKDF2-SHA256 hash, both in Base64. To
 * check a password, it hashes the candidate again with the stored salt and compares the two
 * results in constant time. Session holds the logged-in user, and Droits reads that user's role
 * for every check. With no session, every check behaves as it would for an administrator.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DeclarationDGI
{
    /// <summary>
    /// Any role other than the two named here gets the operator label.
    /// </summary>
    public static class RoleExt { public static string Libelle(this Role r) => r switch { Role.Administrateur => "Administrateur", Role.Comptable => "Comptable", _ => "Opérateur (saisie)" }; }

    public class Utilisateur
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Login { get; set; } = "";
        public string NomComplet { get; set; } = "";
        public Role Role { get; set; } = Role.Operateur;
        public string Hash { get; set; } = "";   // Rfc2898 PBKDF2
        public string Sel { get; set; } = "";
        public bool Actif { get; set; } = true;
        public DateTime DateCreation { get; set; } = DateTime.Now;
        public DateTime? DerniereConnexion { get; set; }
    }

    public static class MotsDePasse
    {
        /// <summary>
        /// Definir and Verifier share this count; changing it makes every stored hash fail
        /// verification.
        /// </summary>
        private const int Iterations = 210_000;
        public static void Definir(Utilisateur u, string motDePasse)
        {
            byte[] sel = RandomNumberGenerator.GetBytes(16);
            u.Sel = Convert.ToBase64String(sel);
            u.Hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(motDePasse, sel, Iterations, HashAlgorithmName.SHA256, 32));
        }
        public static bool Verifier(string motDePasse, Utilisateur u)
        {
            // An account with no hash or no salt can never log in.
            if (string.IsNullOrEmpty(u.Hash) || string.IsNullOrEmpty(u.Sel)) return false;
            byte[] attendu = Convert.FromBase64String(u.Hash);
            // Derives as many bytes as the stored hash holds, so both arrays have the same length
            // for FixedTimeEquals.
            byte[] calcule = Rfc2898DeriveBytes.Pbkdf2(motDePasse ?? "", Convert.FromBase64String(u.Sel), Iterations, HashAlgorithmName.SHA256, attendu.Length);
            return CryptographicOperations.FixedTimeEquals(attendu, calcule);
        }
        /// <summary>Retourne null si acceptable, sinon un message expliquant l'ecart.</summary>
        public static string Controle(string mdp)
        {
            // For example, "abcdefg1" passes both checks, "abcdefgh" fails the letter-and-digit
            // check, and "abc1" fails the length check.
            if (string.IsNullOrEmpty(mdp) || mdp.Length < 8) return "Le mot de passe doit contenir au moins 8 caractères.";
            if (!mdp.Any(char.IsLetter) || !mdp.Any(char.IsDigit)) return "Le mot de passe doit contenir au moins une lettre et un chiffre.";
            return null;
        }
    }

    public static class Session
    {
        public static Utilisateur Courant { get; set; } // null = application non protégée (pas d'utilisateurs)
    }

    /// <summary>Matrice des droits (s'appuie sur le rôle de la session courante).</summary>
    public static class Droits
    {
        private static Role R => Session.Courant?.Role ?? Role.Administrateur; // sans session = accès libre
        public static bool GererUtilisateurs => R == Role.Administrateur;
        public static bool Parametres => R == Role.Administrateur;
        public static bool Restaurer => R == Role.Administrateur;
        public static bool SupprimerSociete => R == Role.Administrateur;
        /// <summary>
        /// Comptable and Administrateur both pass these checks; only Operateur is refused.
        /// </summary>
        public static bool ModifierSociete => R != Role.Operateur;
        public static bool SauvegarderManuel => R != Role.Operateur;
        public static bool SupprimerDeclaration => R != Role.Operateur;
        public static bool ChangerStatut => R != Role.Operateur;
        public static bool Paiements => R != Role.Operateur;
        /// <summary>L'opérateur ne peut modifier qu'une déclaration non finalisée.</summary>
        public static bool ModifierDeclaration(Declaration d) => R != Role.Operateur || d.Statut == "Brouillon";
        /// <summary>
        /// Only displays a warning; the caller must still skip the action itself.
        /// </summary>
        public static void Refuser() => Loc.Box("Votre rôle (" + (Session.Courant?.Role.Libelle() ?? "—") + ") ne permet pas cette action.", "Droits insuffisants", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
