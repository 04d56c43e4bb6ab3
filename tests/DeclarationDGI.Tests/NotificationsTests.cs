/*
 * Exercises the notification bell in the main window and the backup reminder computed by
 * Notifications.Calculer. Both tests start from fresh data with the backup folder deleted, so no
 * earlier backup can count as recent. The first test builds late deadlines, a filed but unpaid G50
 * and a draft. It then checks the popup's cards in order, and checks that each card's button
 * switches the window's current page. The second test moves the date and the signed-in role, and
 * checks the backup notice's detail and target page.
 */
using System.Reflection;

namespace DeclarationDGI.Tests;

public class NotificationsTests : EssaiBase
{
    /// <summary>
    /// The backup folder is deleted recursively before the fresh data is built, so the "no recent
    /// backup" notice depends only on what the test itself saves.
    /// </summary>
    static DonneesApp SansSauvegarde()
    {
        if (Directory.Exists(DataStore.DossierSauvegardes)) Directory.Delete(DataStore.DossierSauvegardes, true);
        return DonneesNeuves();
    }

    // The bell's popup: Mono keeps every tool strip in ToolStripManager's list.
    internal static Panel Popup() => (Panel)((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null))
        .Select(w => w.Target).OfType<ToolStripDropDown>().Single(d => d.Visible).Items.OfType<ToolStripControlHost>().Single().Control;

    [Fact]
    public void La_cloche_signale_retards_echeances_paiements_brouillons_et_sauvegarde_et_mene_a_leur_page()
    {
        DonneesApp data = SansSauvegarde();
        var s = data.Societes[0];  // au réel: one G50 a month
        // The creation date is moved back two months and 25 days, so the monthly G50 deadlines
        // computed next include at least one overdue, as the assertion below requires.
        s.DateCreation = DateTime.Today.AddMonths(-2).AddDays(-25);
        // Computed before the declarations are added, from the same data the window is given.
        var echeances = Echeances.Calculer(data, DateTime.Today);
        // The filed 700 G50 is the one payment to make. The second G50, with no status set, is the
        // one draft the bell reports.
        data.Declarations.Add(new Declaration { SocieteId = s.Id, Code = "G50", Periode = "01/2020", Total = 700, Statut = "Déposée" });
        data.Declarations.Add(new Declaration { SocieteId = s.Id, Code = "G50", Periode = "02/2020", Total = 10 });
        using var f = new MainForm(data);
        f.Show();
        var cloche = (Cloche)Champ(f, "_cloche")!;
        // The expected order is overdue deadlines, then near ones, then payments, drafts and
        // backup; Assert.Equal compares the cards as a sequence, so order matters.
        var attendues = echeances.Where(e => e.Etat == "En retard").Select(e => "En retard : " + e.Libelle)
            .Concat(echeances.Where(e => e.Etat == "Proche").Select(e => "Échéance proche : " + e.Libelle))
            .Concat(new[] { "1 paiement(s) à effectuer", "1 déclaration(s) en brouillon", "Aucune sauvegarde récente" }).ToList();
        Assert.Contains(attendues, t => t.StartsWith("En retard"));
        Assert.Equal(attendues.Count - 2, cloche.Nombre);

        // Each pair is a fragment of a card title and the page its button must open. The bell is
        // reopened and the full card list rechecked on every round, so navigating must leave the
        // notifications unchanged.
        foreach (var (titre, page) in new[] { ("En retard", "Échéances"), ("paiement(s)", "Paiements"), ("brouillon", "Déclarations"), ("sauvegarde", "Paramètres") })
        {
            Clic(cloche);
            // Cards are the Panels placed directly in a FlowLayoutPanel. Controls[0] holds the
            // title and Controls[1] is the control that navigates.
            var cartes = Tous(Popup()).OfType<Panel>().Where(p => p.Parent is FlowLayoutPanel).ToList();
            Assert.Equal(attendues, cartes.Select(c => c.Controls[0].Text));
            Clic(cartes.First(c => c.Controls[0].Text.Contains(titre)).Controls[1]);
            // _courante holds the name of the page now shown.
            Assert.Equal(page, Champ(f, "_courante"));
        }
        f.Close();
    }

    // The backup notice: after 7 days without a backup, for who may save, leading to Paramètres for who may open it.
    [Theory]
    [InlineData(false, 0, null, "Aucune sauvegarde n'existe encore (Fichier → Sauvegarder maintenant)", "Paramètres")]
    [InlineData(true, 7, null, null, null)]
    [InlineData(true, 8, null, "Dernière sauvegarde : {0:dd/MM/yyyy}", "Paramètres")]
    [InlineData(true, 8, Role.Comptable, "Dernière sauvegarde : {0:dd/MM/yyyy}", null)]
    [InlineData(false, 0, Role.Operateur, null, null)]
    public void La_sauvegarde_est_rappelee_apres_sept_jours(bool sauvegarde, int jours, Role? role, string? detail, string? page)
    {
        DonneesApp data = SansSauvegarde();
        // When sauvegarde is true, the data is saved and backed up now, so the last backup is
        // dated today. With jours = 7 there is no notice; with 8 the notice shows today's date.
        if (sauvegarde) { DataStore.Enregistrer(data); DataStore.SauvegarderMaintenant(); }
        // Without a role the session is left as is. The Comptable case still gets the notice but
        // no page, and the Operateur case gets no notice at all.
        if (role != null) Session.Courant = new Utilisateur { Role = role.Value };
        var notif = Notifications.Calculer(data, DateTime.Today.AddDays(jours)).SingleOrDefault(n => n.Titre == "Aucune sauvegarde récente");
        // Reset right after the call, so the role cannot leak into later tests.
        Session.Courant = null;
        // The first case has no {0}, so string.Format returns it unchanged; the others receive the
        // backup's date.
        Assert.Equal(detail == null ? null : string.Format(detail, DateTime.Now), notif?.Detail);
        Assert.Equal(page, notif?.Page);
    }
}
