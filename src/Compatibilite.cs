/*
 * Supplies static calls and array slicing that the rest of the program uses, and sets up WinForms
 * and the PDF font resolver at startup. Each cryptographic shim forwards to the older instance
 * API: it creates a disposable object, uses it once and disposes it.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace DeclarationDGI
{
    /// <summary>Démarrage de l'interface : styles visuels, rendu de texte compatible, police des PDF.</summary>
    public static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before any window is created, because the compatible text rendering default can
        /// only be set before the first window exists.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PolicesPdf();
        }
    }

    /// <summary>Members of newer .NET that net48 and Polyfill lack.</summary>
    internal static class Compatibilite
    {
        /// <summary>
        /// Weak keys: an entry does not keep its text box alive, and the entry disappears when the
        /// box is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, string> _indications = new();

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return kdf.GetBytes(outputLength);
            }
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var h = new HMACSHA256(key);
                return h.ComputeHash(source);
            }
        }

        extension(TextBox box)
        {
            // net48 has no placeholder: the text is kept per box.
            public string PlaceholderText
            {
                get => _indications.TryGetValue(box, out var t) ? t : "";
                // Remove comes before Add because the table throws on a duplicate key. A null
                // value is stored as an empty string, so the getter returns "" both when nothing
                // was set and after a null was set.
                set { _indications.Remove(box); _indications.Add(box, value ?? ""); }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Slices of arrays (<c>b[4..]</c>) on net48.</summary>
    internal static class RuntimeHelpers
    {
        /// <summary>
        /// The compiler calls this for array range expressions. For example, b[4..] on a 10-element
        /// array gives offset 4 and length 6, so six elements are copied into a new array.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (debut, longueur) = range.GetOffsetAndLength(array.Length);
            var res = new T[longueur];
            Array.Copy(array, debut, res, 0, longueur);
            return res;
        }
    }
}
