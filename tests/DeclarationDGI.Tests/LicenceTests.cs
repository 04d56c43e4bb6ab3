/*
 * Tests for the licence: the refusal dialog, entering a code, online activation and the startup
 * ping. EtatActuel takes a snapshot of status, days left and extensions used, so a test can check
 * that a failed action changed none of them. Online tests set the server's state with StandIn and
 * restore the holder they may have changed. The ping test forces a ping through reflection, stops
 * the server, and checks that startup still marks the ping as done.
 */
using System.Reflection;

namespace DeclarationDGI.Tests;

public class LicenceTests : EssaiBase
{
    private static (StatutLicence, int, int) EtatActuel() => (Licence.Statut, Licence.JoursRestants, Licence.ProlongationsUtilisees);

    [Fact]
    public void Refuser_propose_la_fenetre_licence_qui_montre_l_identifiant_du_poste()
    {
        string? fenetre = null;
        // The message box is answered Yes, which opens the licence window. Its text is captured
        // and the window is cancelled.
        List<string> messages = Repondre(() => LicenceUi.Refuser(null!, LicenceUi.MessageEssaiTermine), f =>
        {
            if (f is not LicenceForm) return DialogResult.Yes;
            fenetre = TexteDe(f);
            return DialogResult.Cancel;
        });

        Assert.Contains("Ouvrir la fenêtre Licence ?", Assert.Single(messages));
        Assert.Contains(Licence.IdMachine, fenetre);
        Assert.Contains("Période d'essai", fenetre);
    }

    [Fact]
    public void Un_code_faux_est_refuse_et_ne_change_rien()
    {
        var avant = EtatActuel();
        using var f = new LicenceForm();
        f.Show();
        ((TextBox)Champ(f, "txtCode")!).Text = "AAAAA-AAAAA-AAAAA-AAAAA";   // shaped like a key, wrong

        // CliquerEtAttendreMessage clicks the button and returns the messages shown after it.
        List<string> messages = CliquerEtAttendreMessage(f, "Activer");

        Assert.Contains("Code invalide pour ce poste.", Assert.Single(messages));
        Assert.Equal(avant, EtatActuel());
    }

    [Theory]
    [InlineData("", "Saisissez d'abord le titulaire de la licence")]
    [InlineData("SARL Essai", "Votre demande a été envoyée à ZENTATIX")]
    public void Activation_en_ligne_refusee_laisse_le_statut(string titulaire, string attendu)
    {
        // StandIn("1.0.0") starts the server with that version, so the request gets an answer.
        StandIn("1.0.0");
        var avant = EtatActuel();
        string titulaireAvant = Licence.Titulaire;
        using var f = new LicenceForm();
        f.Show();
        ((TextBox)Champ(f, "txtTitulaire")!).Text = titulaire;

        List<string> messages;
        // The holder is kept in the machine's licence state: put back the one it had.
        try { messages = CliquerEtAttendreMessage(f, "Activer en ligne"); }
        finally { Licence.Titulaire = titulaireAvant; }

        Assert.Contains(attendu, Assert.Single(messages));
        Assert.Equal(avant, EtatActuel());
        // After the refused request, the button must be enabled again.
        Assert.True(Trouver<Button>(f, "Activer en ligne").Enabled);
    }

    [Fact]
    public void Le_ping_du_demarrage_est_marque_sans_serveur()
    {
        // The machine's licence state may hold a recent ping: make it due, in memory only.
        var etat = (EtatLicence)typeof(Licence).GetProperty("Etat", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        etat.DernierPing = default;
        Assert.True(Licence.PingDu);

        // "stop" leaves no server running for the startup ping.
        StandIn("stop");
        using var f = new MainForm(DonneesNeuves());
        try
        {
            Repondre(() =>
            {
                f.Show();
                // The loop waits up to 300 × 100 ms, that is 30 s, for the startup ping to clear
                // PingDu. Every dialog is answered Cancel.
                for (int i = 0; i < 300 && Licence.PingDu; i++) Attendre(100);
            }, _ => DialogResult.Cancel);
        }
        finally { StandIn("1.0.0"); }

        Assert.False(Licence.PingDu);
        f.Close();
    }
}
