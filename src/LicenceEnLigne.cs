using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DeclarationDGI;

/// <summary>Licence en ligne : activation par le serveur ZENTATIX et remontée d'infos (aucune donnée fiscale).</summary>
public static class LicenceEnLigne
{
    // Placeholder host of the program's servers, as in Parametres.
    private const string Serveur = "https://updates.example/licence/";

    /// <summary>POST JSON; the answer's success, status and body.</summary>
    private static async Task<(bool Succes, string Statut, string Corps)> Poster(string chemin, object contenu)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var corps = new StringContent(JsonSerializer.Serialize(contenu), Encoding.UTF8, "application/json");
        using HttpResponseMessage rep = await http.PostAsync(Serveur + chemin, corps).ConfigureAwait(false);
        return (rep.IsSuccessStatusCode, $"{(int)rep.StatusCode} {rep.ReasonPhrase}", await rep.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>Remontée d'infos quand elle est due (1/12 h), marquée même en cas d'échec ; ne lève jamais.</summary>
    public static async Task PingAsync()
    {
        try
        {
            if (!Licence.PingDu) return;
            try
            {
                InfosLicence i = Licence.InfosPing();
                await Poster("ping", new
                {
                    i.Statut, i.Jours, i.Edition, i.Prolongations, i.Titulaire, Licence.IdMachine,
                    Version = MiseAJour.CouranteTexte, Systeme = Environment.OSVersion.VersionString
                }).ConfigureAwait(false);
            }
            finally { Licence.MarquerPing(); }
        }
        catch { }
    }

    /// <summary>Demande la licence préparée pour ce poste et ce titulaire ; une clé reçue passe par <see cref="Licence.AppliquerCode"/>.</summary>
    public static async Task<(bool Ok, string Message)> ActiverAsync()
    {
        (bool Succes, string Statut, string Corps) r;
        try { r = await Poster("activation", new { Licence.IdMachine, Licence.Titulaire }).ConfigureAwait(false); }
        catch { return (false, "Connexion impossible au serveur ZENTATIX. Vérifiez votre connexion Internet, ou saisissez la clé reçue par e-mail / WhatsApp."); }
        if (!r.Succes) return (false, string.Format("Activation en ligne impossible : {0}", r.Statut));
        string cle;
        try
        {
            using var doc = JsonDocument.Parse(r.Corps);
            cle = doc.RootElement.TryGetProperty("Cle", out JsonElement c) ? c.GetString() ?? "" : "";
        }
        catch (Exception ex) { return (false, string.Format("Activation en ligne impossible : {0}", ex.Message)); }
        if (cle.Trim().Length == 0)
            return (false, "Votre demande a été envoyée à ZENTATIX. La licence sera appliquée dès qu'elle sera préparée : cliquez de nouveau sur « Activer en ligne » plus tard, ou saisissez la clé reçue.");
        return Licence.AppliquerCode(cle);
    }
}
