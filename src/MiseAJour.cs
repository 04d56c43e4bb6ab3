/*
 * Checks for, downloads and installs a newer release. VerifierAsync reads a JSON manifest over
 * HTTPS and returns it only when its major.minor.build is higher than the running assembly's.
 * TelechargerAsync streams the file named by the manifest into a temporary folder, reports
 * whole-percent progress and discards the file if its SHA-256 differs from the manifest. Appliquer
 * then either launches an installer or, for a ZIP, extracts it and starts a hidden batch script.
 * That script waits, copies the files over the application folder with retries, and restarts the
 * executable, with elevation if the folder is not writable.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace DeclarationDGI;

/// <summary>Contenu de version.json publié sous le dossier du logiciel.</summary>
public class InfoMaj
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>Vérifie, télécharge et applique les mises à jour depuis le serveur de mise à jour.</summary>
public static class MiseAJour
{
    public static string CouranteTexte
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    /// <summary>
    /// Drops the revision and turns a missing build into 0, so "1.2" compares equal to "1.2.0". Any
    /// text that cannot be parsed compares as 0.0.0.
    /// </summary>
    private static Version Normaliser(string texte)
    {
        if (!Version.TryParse(texte, out var v)) return new Version(0, 0, 0);
        return new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));
    }

    private static Uri Https(string url)
    {
        // Used for both the manifest and the download. A relative or non-https address throws
        // before any request.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("L'adresse de mise à jour doit être en https.");
        return u;
    }

    /// <summary>Retourne les infos si une version plus récente est disponible, sinon null.</summary>
    public static async Task<InfoMaj?> VerifierAsync(string urlManifeste)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        string json = await http.GetStringAsync(Https(urlManifeste));
        var info = JsonSerializer.Deserialize<InfoMaj>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // An unreadable manifest throws instead of being silently treated as version 0.0.0.
        if (info == null || !Version.TryParse(info.Version, out _))
            throw new InvalidDataException("Fichier de version illisible.");
        // Newer must be strictly greater: a manifest "1.4" against a running 1.4.0 gives null.
        return Normaliser(info.Version) > Normaliser(CouranteTexte) ? info : null;
    }

    /// <summary>Télécharge la mise à jour, vérifie le SHA-256, retourne le chemin du fichier.</summary>
    public static async Task<string> TelechargerAsync(InfoMaj info, IProgress<int>? progres)
    {
        var uri = Https(info.Url);
        // Refuses before downloading anything when there is no hash to check against.
        if (string.IsNullOrWhiteSpace(info.Sha256))
            throw new InvalidOperationException(
                "Mise à jour refusée : l'empreinte SHA-256 est absente du fichier de version.");
        var dossier = Path.Combine(Path.GetTempPath(), "DigiFiscal_maj");
        // Clears the previous download. If files are locked, the failure is ignored and leftovers
        // may stay next to the new file.
        try { if (Directory.Exists(dossier)) Directory.Delete(dossier, true); } catch { /* reste verrouillé */ }
        Directory.CreateDirectory(dossier);
        string nom = Path.GetFileName(uri.LocalPath);
        // The extension taken from the URL is what later decides how Appliquer installs the file.
        string chemin = Path.Combine(dossier, string.IsNullOrWhiteSpace(nom) ? "maj.zip" : nom);
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
        {
            // ResponseHeadersRead streams the body instead of buffering the whole file in memory.
            using var rep = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            rep.EnsureSuccessStatusCode();
            // Without a Content-Length, total is -1 and no progress is reported.
            long total = rep.Content.Headers.ContentLength ?? -1L;
            using var src = await rep.Content.ReadAsStreamAsync();
            using var dst = File.Create(chemin);
            var tampon = new byte[81920];
            long lu = 0;
            int dernier = -1;
            int n;
            while ((n = await src.ReadAsync(tampon, 0, tampon.Length)) > 0)
            {
                await dst.WriteAsync(tampon, 0, n);
                lu += n;
                if (total > 0)
                {
                    // Computed in long to avoid overflow. Progress is reported only when the whole
                    // percentage changes; for a 40 MB file, 10 MB read gives 25.
                    int pct = (int)(lu * 100 / total);
                    if (pct != dernier) { dernier = pct; progres?.Report(pct); }
                }
            }
        }
        // Vérification d'intégrité
        string sha;
        // The output stream was closed when the download block ended, so the whole file is hashed.
        // ToHexString gives upper-case hex, hence the case-insensitive comparison with the trimmed
        // manifest value.
        using (var f = File.OpenRead(chemin))
            sha = Convert.ToHexString(await SHA256.HashDataAsync(f));
        if (!string.Equals(sha, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(chemin); } catch { }
            throw new InvalidDataException(
                "Le fichier téléchargé est corrompu ou altéré (empreinte SHA-256 différente) : mise à jour annulée.");
        }
        return chemin;
    }

    /// <summary>True si l'on peut créer un fichier temporaire dans le dossier donné.</summary>
    private static bool DossierEcrivable(string dossier)
    {
        // Writes and deletes a file with a random name; any exception counts as not writable.
        try
        {
            string essai = Path.Combine(dossier, $".ecriture_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(essai, "");
            File.Delete(essai);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Installeur (.exe/.msi) lancé directement ; archive ZIP remplacée après fermeture via
    /// un script temporaire. Les dossiers conservés (Projets, sauvegardes, pdf, logs) restent
    /// intacts. Élévation UAC demandée automatiquement si le dossier n’est pas accessible en écriture.
    /// </summary>
    public static void Appliquer(string fichier)
    {
        string ext = Path.GetExtension(fichier).ToLowerInvariant();
        // Installers run through the shell and handle the application folder themselves.
        if (ext == ".exe" || ext == ".msi")
        {
            Process.Start(new ProcessStartInfo(fichier) { UseShellExecute = true });
            return;
        }
        if (ext != ".zip")
            throw new InvalidOperationException("Format de mise à jour non pris en charge (.zip, .exe ou .msi attendu).");
        string exe = Application.ExecutablePath;
        string dossier = Path.GetDirectoryName(exe)!;
        // Extraction goes into a fresh "nouveau" folder, because ExtractToDirectory fails on files
        // that already exist.
        string extrait = Path.Combine(Path.GetDirectoryName(fichier)!, "nouveau");
        if (Directory.Exists(extrait)) Directory.Delete(extrait, true);
        ZipFile.ExtractToDirectory(fichier, extrait);
        string source = extrait;
        var dossiers = Directory.GetDirectories(extrait);
        // An archive wrapped in a single top folder with no loose files uses that folder as the
        // root.
        if (dossiers.Length == 1 && Directory.GetFiles(extrait).Length == 0)
            source = dossiers[0];
        // The archive must contain an executable with the running one's file name.
        if (!File.Exists(Path.Combine(source, Path.GetFileName(exe))))
            throw new InvalidDataException("Archive invalide : " + Path.GetFileName(exe) + " introuvable.");
        string cmd = Path.Combine(Path.GetDirectoryName(fichier)!, "maj.cmd");
        var script = new System.Text.StringBuilder();
        script.AppendLine("@echo off");
        // The UTF-8 code page, together with writing the script without a byte-order mark, lets
        // cmd read non-ASCII paths.
        script.AppendLine("chcp 65001 >nul");
        script.AppendLine("set n=0");
        script.AppendLine("timeout /t 2 /nobreak >nul");
        script.AppendLine(":retry");
        script.AppendLine("set /a n+=1");
        // /E copies subfolders, /Y overwrites and /I treats the target as a folder. Files absent
        // from the archive are left in place.
        script.AppendLine($"xcopy \"{source}\\*\" \"{dossier}\\\" /E /Y /Q /I >nul");
        // On failure, it retries every 2 seconds up to 10 attempts, then starts the executable
        // anyway.
        script.AppendLine("if errorlevel 1 if %n% lss 10 (timeout /t 2 /nobreak >nul & goto retry)");
        script.AppendLine($"start \"\" \"{exe}\"");
        File.WriteAllText(cmd, script.ToString(), new System.Text.UTF8Encoding(false));
        var psi = new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
        { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
        // The "runas" verb makes the shell ask for UAC elevation.
        if (!DossierEcrivable(dossier))
            psi.Verb = "runas"; // élévation UAC (ex. Program Files, dossier protégé)
        Process.Start(psi);
    }
}
