using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeclarationDGI.Tests;

/// <summary>
/// Base of every test class: the program's data (HOME, XDG_CONFIG_HOME) lives in a temporary
/// folder, set before the program's code first reads it; the start of Program.Main runs once;
/// message boxes are answered by the test.
/// </summary>
public abstract class EssaiBase
{
    public static readonly string Racine = Path.Combine(Path.GetTempPath(), "dgi-tests-" + Guid.NewGuid().ToString("N"));

    static EssaiBase()
    {
        Directory.CreateDirectory(Path.Combine(Racine, ".config"));
        Environment.SetEnvironmentVariable("HOME", Racine);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Racine, ".config"));
        ApplicationConfiguration.Initialize();
        Loc.Charger();
        Licence.Initialiser();
    }

    /// <summary>Fresh data, as DataStore.Charger gives it on a first run.</summary>
    protected static DonneesApp DonneesNeuves()
    {
        Session.Courant = null;
        if (File.Exists(DataStore.FichierDb)) File.Delete(DataStore.FichierDb);
        return DataStore.Charger();
    }

    /// <summary>Texts of the message boxes answered while <paramref name="action"/> ran.</summary>
    protected static List<string> Repondre(Action action, DialogResult reponse = DialogResult.OK) =>
        Repondre(action, _ => reponse);

    /// <summary>
    /// Runs <paramref name="action"/>; every modal window it opens (message box or dialog) is
    /// handed to <paramref name="repondre"/>, which may fill it in, and is then closed with the
    /// result it gives. Returns the texts of the message boxes met.
    /// </summary>
    protected static List<string> Repondre(Action action, Func<Form, DialogResult> repondre)
    {
        var textes = new List<string>();
        var connues = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (connues.Contains(f) || !f.Visible || !f.Modal) continue;
                connues.Add(f);
                if (f.GetType().Name.Contains("MessageBox")) textes.Add(TexteDe(f));
                // A window the test cannot answer is closed, so the test fails instead of waiting.
                DialogResult r;
                try { r = repondre(f); } catch { r = DialogResult.Cancel; }
                if (r != DialogResult.None) f.DialogResult = r;
                break;
            }
        };
        t.Start();
        try { action(); }
        finally { t.Stop(); t.Dispose(); }
        return textes;
    }

    /// <summary>All the texts a window shows, its title first.</summary>
    protected static string TexteDe(Control c) =>
        string.Join("\n", new[] { c.Text }.Concat(Tous(c).Select(x => x.Text)).Concat(MessageDe(c)).Where(s => !string.IsNullOrEmpty(s)));

    // Mono draws a message box's text without a Label: it is kept in a private field.
    private static IEnumerable<string> MessageDe(Control c) =>
        c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(c) as string ?? "");

    protected static IEnumerable<Control> Tous(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Tous(x)));

    /// <summary>The control whose text is <paramref name="texte"/>, else the first whose text holds it.</summary>
    protected static T Trouver<T>(Control c, string texte) where T : Control =>
        Tous(c).OfType<T>().Where(x => x.Text.Trim().Contains(texte)).OrderBy(x => x.Text.Trim() == texte ? 0 : 1).First();

    protected static void Cliquer(Control c, string texte) => Trouver<Button>(c, texte).PerformClick();

    /// <summary>Clicks a button whose message box may come after an await; returns once that box is answered.</summary>
    protected static List<string> CliquerEtAttendreMessage(Control c, string bouton)
    {
        bool vu = false;
        return Repondre(() =>
        {
            Cliquer(c, bouton);
            for (int i = 0; i < 300 && !vu; i++) Attendre(100);
        }, _ => { vu = true; return DialogResult.OK; });
    }

    /// <summary>The entry of the main window's menu <paramref name="menu"/> whose text starts with <paramref name="texte"/>.</summary>
    protected static ToolStripMenuItem Entree(MainForm f, string menu, string texte) =>
        f.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(m => m.Text == menu)
            .DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(texte));

    /// <summary>
    /// What the program hands to the desktop while <paramref name="action"/> runs (an xdg-open put
    /// first on PATH writes down its argument), then the texts of the message boxes met.
    /// </summary>
    protected static List<string> Bureau(Action action)
    {
        string dossier = Path.Combine(Racine, "bureau"), journal = Path.Combine(dossier, "ouverts.txt"), chemin = Environment.GetEnvironmentVariable("PATH")!;
        Directory.CreateDirectory(dossier);
        File.Delete(journal);
        File.WriteAllText(Path.Combine(dossier, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{journal}'\n");
        Process.Start("chmod", $"+x '{Path.Combine(dossier, "xdg-open")}'")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", dossier + ":" + chemin);
        try
        {
            var messages = Repondre(() =>
            {
                action();
                for (int i = 0; i < 100 && !File.Exists(journal); i++) Attendre(100);
                Attendre(300);
            });
            return (File.Exists(journal) ? File.ReadAllLines(journal) : []).Concat(messages).ToList();
        }
        finally { Environment.SetEnvironmentVariable("PATH", chemin); }
    }

    /// <summary>Lets the windows handle their pending messages.</summary>
    protected static void Attendre(int ms = 100)
    {
        var fin = DateTime.Now.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < fin);
    }

    /// <summary>What the main window shows now: a page, or a form placed in its frame.</summary>
    protected static Control Contenu(MainForm f) => ((Panel)Champ(f, "contenu")!).Controls[0];

    /// <summary>A click on what is no button: a label, a link, a card.</summary>
    protected static void Clic(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { EventArgs.Empty });

    /// <summary>A click on a row of a grid.</summary>
    protected static void Clic(DataGridView g, int ligne)
    {
        g.CurrentCell = g.Rows[ligne].Cells[0];
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(g, new object[] { new DataGridViewCellEventArgs(0, ligne) });
    }

    protected static object? Champ(object o, string nom) =>
        o.GetType().GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o);

    /// <summary>Runs stubs/start.sh, the stand-in of updates.example, with a version to announce or "stop".</summary>
    protected static void StandIn(string argument)
    {
        var dossier = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dossier.FullName, "stubs", "start.sh"))) dossier = dossier.Parent!;
        var psi = new ProcessStartInfo("bash", $"\"{Path.Combine(dossier.FullName, "stubs", "start.sh")}\" {argument}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        string sortie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, sortie);
    }
}
