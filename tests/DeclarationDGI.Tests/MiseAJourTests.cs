/*
 * Tests for checking and downloading updates. Serveur starts the server with a given version and
 * records it, so that Dispose can bring back "1.0.0" only when a test changed it. Executer runs
 * the async calls on a pool thread and blocks for their result. The tests check the update
 * indicator in the header, that a downloaded archive is kept only when its SHA-256 matches, and
 * that URLs not using https are refused by both the check and the download.
 */
using System.IO.Compression;

namespace DeclarationDGI.Tests;

/// <summary>
/// The update check and download against the stand-in of updates.example (stubs/start.sh), which
/// each test starts with the version it needs.
/// </summary>
public class MiseAJourTests : EssaiBase, IDisposable
{
    /// <summary>
    /// The manifest URL is the default UrlMiseAJour of a fresh Parametres.
    /// </summary>
    private static readonly string Manifeste = new Parametres().UrlMiseAJour;
    private string? _version;

    private void Serveur(string version)
    {
        StandIn(version);
        _version = version;
    }

    // Back to the program's own version for the tests that follow.
    public void Dispose() { if (_version is not null and not "1.0.0") Serveur("1.0.0"); }

    // Off the UI thread: no WinForms context to post the awaits to.
    private static T Executer<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

    [Theory]
    [InlineData("1.0.1", EtatMaj.Disponible, "Mise à jour 1.0.1 disponible")]
    [InlineData("1.0.0", EtatMaj.AJour, "À jour")]
    public void L_en_tete_annonce_une_version_plus_recente_et_pas_la_meme(string version, EtatMaj etat, string libelle)
    {
        Serveur(version);
        using var f = new MainForm(DonneesNeuves());
        f.Show();
        // The check runs on the UI thread, so its continuations need the message loop. Attendre
        // pumps it until the task completes.
        var verification = f.VerifierMajAsync(false);
        while (!verification.IsCompleted) Attendre(50);

        var indicateur = (IndicateurMaj)Champ(f, "_btnMaj")!;
        // A newer server version shows "Disponible" with its number, and an equal one shows "À
        // jour".
        Assert.Equal((etat, libelle), (indicateur.Etat, indicateur.Libelle));
        f.Close();
    }

    [Fact]
    public void Le_telechargement_garde_l_archive_et_refuse_une_empreinte_differente()
    {
        Serveur("1.0.1");
        InfoMaj info = Executer(() => MiseAJour.VerifierAsync(Manifeste))!;
        // The download writes the archive to a file and returns its path. The archive holds a
        // single entry, the executable.
        string chemin = Executer(() => MiseAJour.TelechargerAsync(info, null));
        using (var archive = new ZipArchive(File.OpenRead(chemin)))
            Assert.Equal("DeclarationDGI.exe", Assert.Single(archive.Entries).FullName);

        // A Sha256 the archive cannot match makes the download throw, and it then deletes the file
        // it wrote at the same path.
        info.Sha256 = new string('0', 64);
        var ex = Assert.Throws<InvalidDataException>(() => Executer(() => MiseAJour.TelechargerAsync(info, null)));
        Assert.Contains("empreinte SHA-256 différente", ex.Message);
        Assert.False(File.Exists(chemin));
    }

    [Theory]
    [InlineData("http://updates.example/fiscal/version.json")]
    [InlineData("updates.example/fiscal/version.json")]
    public void Une_adresse_qui_n_est_pas_en_https_est_refusee(string url)
    {
        // Both entry points refuse a plain http URL and a URL with no scheme, with the same
        // message.
        var manifeste = Assert.Throws<InvalidOperationException>(() => Executer(() => MiseAJour.VerifierAsync(url)));
        var archive = Assert.Throws<InvalidOperationException>(() =>
            Executer(() => MiseAJour.TelechargerAsync(new InfoMaj { Url = url, Sha256 = "00" }, null)));
        Assert.All(new[] { manifeste, archive }, e => Assert.Equal("L'adresse de mise à jour doit être en https.", e.Message));
    }
}
