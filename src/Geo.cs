using System.Net.Http;
using System.Text.Json;

namespace DeclarationDGI;

/// <summary>
/// Wilayas (dans le code) et communes (fichier communes.json gardé dans le dossier des données,
/// téléchargé une fois depuis le serveur des formulaires), en français et en arabe.
/// </summary>
public static class Geo
{
    /// <summary>Les 58 wilayas dans l'ordre de leur code (01 Adrar … 58 El Meniaa).</summary>
    public static readonly string[] Wilayas =
    {
        "Adrar", "Chlef", "Laghouat", "Oum El Bouaghi", "Batna", "Béjaïa", "Biskra", "Béchar", "Blida", "Bouira",
        "Tamanrasset", "Tébessa", "Tlemcen", "Tiaret", "Tizi Ouzou", "Alger", "Djelfa", "Jijel", "Sétif", "Saïda",
        "Skikda", "Sidi Bel Abbès", "Annaba", "Guelma", "Constantine", "Médéa", "Mostaganem", "M'Sila", "Mascara", "Ouargla",
        "Oran", "El Bayadh", "Illizi", "Bordj Bou Arréridj", "Boumerdès", "El Tarf", "Tindouf", "Tissemsilt", "El Oued", "Khenchela",
        "Souk Ahras", "Tipaza", "Mila", "Aïn Defla", "Naâma", "Aïn Témouchent", "Ghardaïa", "Relizane", "Timimoun", "Bordj Badji Mokhtar",
        "Ouled Djellal", "Béni Abbès", "In Salah", "In Guezzam", "Touggourt", "Djanet", "El M'Ghair", "El Meniaa"
    };

    /// <summary>Noms arabes des wilayas, même ordre que <see cref="Wilayas"/>.</summary>
    public static readonly string[] WilayasAr =
    {
        "أدرار", "الشلف", "الأغواط", "أم البواقي", "باتنة", "بجاية", "بسكرة", "بشار", "البليدة", "البويرة",
        "تمنراست", "تبسة", "تلمسان", "تيارت", "تيزي وزو", "الجزائر", "الجلفة", "جيجل", "سطيف", "سعيدة",
        "سكيكدة", "سيدي بلعباس", "عنابة", "قالمة", "قسنطينة", "المدية", "مستغانم", "المسيلة", "معسكر", "ورقلة",
        "وهران", "البيض", "إليزي", "برج بوعريريج", "بومرداس", "الطارف", "تندوف", "تيسمسيلت", "الوادي", "خنشلة",
        "سوق أهراس", "تيبازة", "ميلة", "عين الدفلى", "النعامة", "عين تموشنت", "غرداية", "غليزان", "تيميمون", "برج باجي مختار",
        "أولاد جلال", "بني عباس", "عين صالح", "عين قزام", "تقرت", "جانت", "المغير", "المنيعة"
    };

    /// <summary>Une ligne de communes.json : [{"wilaya": 22, "fr": "Telagh", "ar": "تلاغ"}, …].</summary>
    private sealed class Commune
    {
        public int Wilaya { get; set; }
        public string Fr { get; set; } = "";
        public string Ar { get; set; } = "";
    }

    /// <summary>Communes par code de wilaya, dans l'ordre du fichier ; null tant qu'elles ne sont pas chargées.</summary>
    private static Dictionary<int, List<Commune>>? _communes;

    private static string Fichier => Path.Combine(Path.GetDirectoryName(DataStore.FichierDb)!, "communes.json");

    /// <summary>Code de la wilaya (1 à 58, casse ignorée), 0 si inconnue.</summary>
    public static int CodeWilaya(string fr) =>
        Array.FindIndex(Wilayas, w => string.Equals(w, fr, StringComparison.OrdinalIgnoreCase)) + 1;

    /// <summary>Noms français des communes de la wilaya ; liste vide si les communes ne sont pas chargées.</summary>
    public static List<string> Communes(int code) =>
        _communes != null && _communes.TryGetValue(code, out var l) ? l.Select(x => x.Fr).ToList() : new();

    /// <summary>Nom arabe d'une wilaya, ou d'une commune de <paramref name="wilayaFr"/> ; le texte français si inconnu.</summary>
    public static string EnArabe(string fr, string? wilayaFr)
    {
        int w = CodeWilaya(fr);
        if (w > 0) return WilayasAr[w - 1];
        var c = _communes != null && _communes.TryGetValue(CodeWilaya(wilayaFr ?? ""), out var l)
            ? l.FirstOrDefault(x => string.Equals(x.Fr, fr, StringComparison.OrdinalIgnoreCase)) : null;
        return c?.Ar ?? fr;
    }

    /// <summary>
    /// Charge les communes : copie gardée dans le dossier des données, sinon téléchargement unique
    /// depuis l'adresse par défaut du serveur des formulaires, puis copie gardée. False si rien n'a marché.
    /// </summary>
    public static async Task<bool> AssurerAsync()
    {
        if (_communes != null) return true;
        try
        {
            bool garde = File.Exists(Fichier);
            byte[] octets;
            if (garde) octets = File.ReadAllBytes(Fichier);
            else
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                octets = await http.GetByteArrayAsync(new Parametres().UrlServeur + "/communes.json");
            }
            var liste = JsonSerializer.Deserialize<List<Commune>>(octets, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            _communes = liste.GroupBy(x => x.Wilaya).ToDictionary(g => g.Key, g => g.ToList());
            // Kept only once it has been read, so a broken download is tried again next time.
            if (!garde)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
                File.WriteAllBytes(Fichier, octets);
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Noms arabes des communes : ils sont dans le même fichier.</summary>
    public static Task<bool> AssurerArAsync() => AssurerAsync();
}
