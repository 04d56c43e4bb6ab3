/*
 * Tests for the main window's keyboard shortcuts and its Fichier and Aide menus. Touche builds a
 * key-down message, whose code 0x100 is WM_KEYDOWN, and passes it to Form.ProcessCmdKey through
 * reflection, the same path a real key press takes to the menu's shortcuts. The tests check Ctrl+1
 * to Ctrl+8, that focus stays in the window after page changes, the data folder and about entries,
 * and the guide's sections and search in French and in Arabic.
 */
using System.Reflection;

namespace DeclarationDGI.Tests;

public class MenusTests : EssaiBase
{
    /// <summary>A key press reaches the menu's shortcuts through the form's ProcessCmdKey.</summary>
    static bool Touche(MainForm f, Keys touche) =>
        (bool)typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f, [Message.Create(f.Handle, 0x100, IntPtr.Zero, IntPtr.Zero), touche])!;

    [Fact]
    public void Ctrl_1_a_Ctrl_8_menent_aux_huit_pages()
    {
        using var f = new MainForm(DonneesNeuves());
        f.Show();
        var pages = new[] { "Vue générale", "Mes sociétés", "Déclarations", "Paiements", "Échéances", "Documents", "Simulateurs", "Paramètres" };
        // Going from Ctrl+8 down to Ctrl+1 makes every press change the page, since the window
        // opens on Vue générale. Keys.D1 + i gives D1 to D8.
        for (int i = 7; i >= 0; i--)
        {
            Assert.True(Touche(f, Keys.Control | (Keys.D1 + i)));
            // _courante holds the name of the page on show.
            Assert.Equal(pages[i], Champ(f, "_courante"));
        }
        f.Close();
    }

    [Fact]
    public void Apres_un_changement_de_page_le_raccourci_suivant_atteint_encore_la_fenetre()
    {
        using var f = new MainForm(DonneesNeuves());
        f.Show();
        Attendre();
        // ContainsFocus is recorded after startup, after Ctrl+2, after Ctrl+N, and after "Annuler"
        // on the page Ctrl+N opens.
        var vu = new List<bool> { f.ContainsFocus };
        Touche(f, Keys.Control | Keys.D2);
        Attendre();
        // Keys go to the focused control and up its parents: the focus must stay in the window.
        vu.Add(f.ContainsFocus);
        Touche(f, Keys.Control | Keys.N);
        Attendre();
        vu.Add(f.ContainsFocus);
        Cliquer(Contenu(f), "Annuler");
        Attendre();
        vu.Add(f.ContainsFocus);
        Assert.Equal(new[] { true, true, true, true }, vu);
        f.Close();
    }

    [Fact]
    public void Dossier_des_donnees_remis_au_bureau_et_a_propos()
    {
        using var f = new MainForm(DonneesNeuves());
        // Bureau returns the paths the click asks the desktop to open. Here the only one is the
        // folder of the database file.
        Assert.Equal([Path.GetDirectoryName(DataStore.FichierDb)], Bureau(Entree(f, "&Fichier", "Ouvrir le dossier des données").PerformClick));
        // The about box shows the assembly version with three parts.
        Assert.Contains("DigiFiscal " + typeof(MainForm).Assembly.GetName().Version!.ToString(3), Assert.Single(Repondre(Entree(f, "&Aide", "À propos").PerformClick)));
    }

    [Fact]
    public void Le_guide_s_ouvre_sur_sa_section_et_la_recherche_filtre_la_liste()
    {
        using var f = new MainForm(DonneesNeuves());
        var vu = new List<string>();
        // Each Aide entry opens the guide with its own section selected, and the first line of the
        // text matches it. In "Dépannage", the search "ctrl+" keeps three sections, while "xyzzy"
        // empties the list and shows "Aucun résultat.".
        foreach (var entree in new[] { "Guide utilisateur", "Raccourcis clavier", "Dépannage" })
            Repondre(Entree(f, "&Aide", entree).PerformClick, g =>
            {
                var (liste, texte) = ((ListBox)Champ(g, "toc")!, (RichTextBox)Champ(g, "txt")!);
                vu.Add(liste.SelectedItem.ToString().Trim() + " | " + texte.Lines[0]);
                if (entree == "Dépannage")
                {
                    var recherche = (TextBox)Champ(g, "recherche")!;
                    recherche.Text = "ctrl+";
                    vu.Add(string.Join(", ", liste.Items.Cast<string>().Select(x => x.Trim())));
                    recherche.Text = "xyzzy";
                    vu.Add(liste.Items.Count + " | " + texte.Text);
                }
                return DialogResult.Cancel;
            });
        Assert.Equal(new[]
        {
            "Bienvenue | Bienvenue", "Raccourcis clavier | Raccourcis clavier", "Dépannage | Dépannage",
            "Démarrer en 5 minutes, Mes sociétés, Raccourcis clavier", "0 | Aucun résultat.",
        }, vu);
    }

    [Fact]
    public void Le_guide_en_arabe_traduit_son_titre_sa_recherche_et_son_message_vide()
    {
        Loc.Definir(true);
        try
        {
            using var f = new MainForm(DonneesNeuves());
            var vu = new List<string>();
            Repondre(Entree(f, "&Aide", "Guide utilisateur").PerformClick, g =>
            {
                var recherche = (TextBox)Champ(g, "recherche")!;
                vu.Add(g.Text);
                // The placeholder is kept by the program's net48 stand-in for TextBox.PlaceholderText.
                vu.Add((string)typeof(MainForm).Assembly.GetType("DeclarationDGI.Compatibilite")!.GetMethod("get_PlaceholderText")!.Invoke(null, [recherche])!);
                recherche.Text = "xyzzy";
                vu.Add(((RichTextBox)Champ(g, "txt")!).Text);
                return DialogResult.Cancel;
            });
            // The expected values are the guide's title, the search placeholder and the
            // empty-result message, all in Arabic.
            Assert.Equal(new[] { "دليل المستخدم — DigiFiscal", "البحث في الدليل…", "لا توجد نتائج." }, vu);
        }
        finally { Loc.Definir(false); }
    }
}
