/*
 * Tests for switching language. The first runs the program's own Main through reflection. A
 * WinForms timer looks at each new visible main window and records the language flag, its
 * right-to-left settings, a navigation label, the title of the notifications popup and the text of
 * the language item. It then clicks that item twice and closes the third window, which ends Main.
 * The second test checks that Loc.T translates quarter labels but leaves a name that merely starts
 * with T as it is.
 */
using System.Reflection;

namespace DeclarationDGI.Tests;

public class LangueTests : EssaiBase
{
    [Fact]
    public void Outils_Arabe_relance_la_fenetre_en_arabe_de_droite_a_gauche_puis_Francais_la_rend()
    {
        DonneesNeuves();
        var vues = new List<string>();
        MainForm? derniere = null;
        Exception? erreur = null;
        // Program.Main's loop runs the windows; each new one is looked at, then Outils' last item is clicked.
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += (_, _) =>
        {
            // derniere keeps the same window from being handled twice while it is still open.
            var f = Application.OpenForms.OfType<MainForm>().FirstOrDefault(x => x.Visible && x != derniere);
            if (f == null) return;
            derniere = f;
            try
            {
                var nav = ((Dictionary<string, Button>)Champ(f, "_nav")!)["Déclarations"].Text.Trim();
                Clic((Control)Champ(f, "_cloche")!);
                var popup = NotificationsTests.Popup();
                var titre = Tous(popup).OfType<Label>().Last().Text.Split(' ')[0];
                ((ToolStripDropDown)popup.Parent).Close();
                var langue = (ToolStripMenuItem)f.MainMenuStrip.Items[2];
                vues.Add($"{Loc.Ar}|{f.RightToLeft}|{f.RightToLeftLayout}|{nav}|{titre}|{langue.DropDownItems[langue.DropDownItems.Count - 1].Text}");
                // Clicking the last item relaunches the window in the other language. On the third
                // view the form is closed instead, which lets Main return.
                if (vues.Count < 3) langue.DropDownItems[langue.DropDownItems.Count - 1].PerformClick();
                else f.Close();
            }
            catch (Exception e) { erreur = e; f.Close(); }
        };
        t.Start();
        // Main is static and not public, so it is reached through reflection. It runs its window
        // loop on this thread until no window is reopened.
        try { typeof(MainForm).Assembly.GetType("DeclarationDGI.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null); }
        finally { t.Stop(); if (Loc.Ar) Loc.Definir(false); }

        Assert.Null(erreur);
        Assert.Equal(new[]
        {
            "False|No|False|📄   Déclarations|Notifications|العربية (Langue)",
            "True|Yes|True|📄   التصريحات|الإشعارات|Français (Langue)",
            "False|No|False|📄   Déclarations|Notifications|العربية (Langue)",
        }, vues);
        // Loc.Charger reloads the saved choice, which must be French after the last switch.
        Loc.Charger();
        Assert.False(Loc.Ar);
    }

    [Fact]
    public void En_arabe_un_trimestre_se_traduit_mais_pas_un_nom_qui_commence_par_T()
    {
        Loc.Definir(true);
        try { Assert.Equal(("الثلاثي 3 2025", "Tassili Travaux"), (Loc.T("T3 2025"), Loc.T("Tassili Travaux"))); }
        finally { Loc.Definir(false); }
    }
}
