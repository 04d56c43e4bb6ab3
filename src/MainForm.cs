/*
 * Builds and runs the application's main window: a header with the bell, update indicator, user
 * menu and language switch, a sidebar of navigation buttons with a licence badge and logo, a menu
 * strip, and a central frame that shows one page at a time. Pages are created on first visit and
 * cached, while payment entry and company forms are placed in the frame only until they finish.
 * Every data change goes through Enregistrer, which writes the shared DonneesApp and recounts the
 * bell's notifications. Logout, language change and restore close the window and set a public flag
 * that tells the caller why it closed. Update checks, licence checks and PDF filling of the
 * official forms also start from here.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DeclarationDGI;

/// <summary>Fenêtre principale : menus, barre latérale et pages de navigation.</summary>
public class MainForm : FormBase
{
    /// <summary>
    /// The central frame; PlacerDansCadre keeps exactly one view in it.
    /// </summary>
    private readonly Panel contenu = new() { Dock = DockStyle.Fill, BackColor = Theme.Bg };
    /// <summary>
    /// Cache of pages keyed by their menu name, filled lazily by Aller and reused on later visits.
    /// </summary>
    private readonly Dictionary<string, Page> _pages = new();
    /// <summary>
    /// Sidebar buttons keyed by the same menu names, so Aller can highlight the active one.
    /// </summary>
    private readonly Dictionary<string, Button> _nav = new();
    /// <summary>
    /// Name of the page last opened by Aller; empty until the first navigation, which the
    /// constructor does itself.
    /// </summary>
    private string _courante = "";
    /// <summary>
    /// Built in the constructor; MajLicence returns early while the label is still null.
    /// </summary>
    private Panel? _cadreLicence;
    private Label? _lblLicence;

    public DonneesApp Data { get; }
    /// <summary>
    /// Set when the window closes so the login screen should be shown again (logout, protection
    /// turned on or off, restore).
    /// </summary>
    public bool Deconnexion { get; private set; }
    /// <summary>
    /// Set when the window closes because the language was switched.
    /// </summary>
    public bool ChangementLangue { get; private set; }
    /// <summary>Set by a restore: nothing is saved any more, and Program.Main reloads the restored data.</summary>
    public bool Restauration { get; private set; }

    /// <summary>
    /// Builds every control, then opens the overview page and starts the timers, so all fields the
    /// handlers use are set before any of them can run.
    /// </summary>
    public MainForm(DonneesApp data)
    {
        Data = data;
        Text = Session.Courant == null ? "DigiFiscal"
            : $"DigiFiscal — {Session.Courant.NomComplet} ({Loc.T(Session.Courant.Role.Libelle())})";
        Size = new Size(1220, 780);
        MinimumSize = new Size(1000, 660);
        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.F(9.5f);
        BackColor = Theme.Bg;
        // A missing or unreadable executable icon is ignored and the default icon is kept.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon; } catch { }

        // ===== En-tête =====
        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Navy };
        var titre = new Label
        {
            Text = "🏛  DigiFiscal",
            ForeColor = Color.White,
            Font = Theme.F(14, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(18, 13)
        };
        // The bell and the update indicator are fields, unlike the other header controls, because
        // MajNotifications, MajBoutonMaj and AfficherNotifications change them later.
        _cloche = new Cloche();
        _cloche.Click += (s, e) => AfficherNotifications();
        _btnMaj = new IndicateurMaj();
        // With an update already found, a click offers to install it; otherwise it runs a manual
        // check that reports its result even when nothing is found.
        _btnMaj.Click += async (s, e) =>
        {
            try { if (_majDispo != null) await ProposerMajAsync(); else await VerifierMajAsync(true); }
            catch (Exception ex) { Loc.Box(ex.Message, "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        var user = new Label
        {
            Text = Session.Courant == null ? "👤  Mode local  ▾" : $"👤  {Session.Courant.NomComplet}  ▾",
            ForeColor = Color.White,
            Font = Theme.F(11),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        var btnLangue = new Label
        {
            Text = Loc.Ar ? "🌐  Français" : "🌐  العربية",
            ForeColor = Color.White,
            Font = Theme.F(10),
            AutoSize = true,
            Cursor = Cursors.Hand
        };
        btnLangue.Click += (s, e) => ChangerLangue();
        btnLangue.MouseEnter += (s, e) => btnLangue.ForeColor = Color.FromArgb(191, 219, 254);
        btnLangue.MouseLeave += (s, e) => btnLangue.ForeColor = Color.White;

        // The user menu is built once, so it reflects the session that was current when the window
        // opened; Loc.Appliquer is called on it because a context menu is not a child of the form.
        var menuUser = ConstruireMenuUtilisateur();
        Loc.Appliquer(menuUser);
        user.Click += (s, e) => menuUser.Show(user, new Point(0, user.Height + 8));
        user.MouseEnter += (s, e) => user.ForeColor = Color.FromArgb(191, 219, 254);
        user.MouseLeave += (s, e) => user.ForeColor = Color.White;
        header.Controls.Add(titre);
        header.Controls.Add(_cloche);
        header.Controls.Add(_btnMaj);
        header.Controls.Add(user);
        header.Controls.Add(btnLangue);
        // Lays the header out from right to left: the user label 20 pixels from the right edge,
        // then the bell, the update indicator (vertically centred) and the language switch, each
        // placed from the left edge of the previous one.
        void Placer()
        {
            user.Location = new Point(header.Width - user.PreferredSize.Width - 20, 17);
            _cloche.Location = new Point(user.Left - _cloche.PreferredSize.Width - 10, 10);
            _btnMaj.Location = new Point(_cloche.Left - _btnMaj.Width - 8,
                (header.Height - _btnMaj.Height) / 2);
            btnLangue.Location = new Point(_btnMaj.Left - btnLangue.PreferredSize.Width - 14,
                17);
        }
        // The user label and the header both trigger a new layout, since a wider name or a
        // narrower window moves every item.
        user.SizeChanged += (s, e) => Placer();
        header.Resize += (s, e) => Placer();
        // Mono sets a resized control back to its old position after its SizeChanged handlers, so
        // the move waits until the resize is over.
        _btnMaj.SizeChanged += (s, e) => { if (IsHandleCreated) BeginInvoke(new Action(Placer)); else Placer(); };

        // ===== Barre latérale =====
        var menu = new Panel { Dock = DockStyle.Left, Width = 230, BackColor = Theme.Sidebar, Padding = new Padding(10, 14, 10, 10) };
        var navPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        navPanel.Controls.Add(new Label
        {
            Text = "ESPACE DE TRAVAIL",
            ForeColor = Theme.Muted,
            Font = Theme.F(8, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 10)
        });
        // Each entry of ItemsMenu gives one sidebar button; the click captures the untranslated
        // name, which is the key Aller and CreerPage expect.
        foreach (var (nom, icone) in ItemsMenu)
        {
            var btn = new Button
            {
                Text = $"  {icone}   {Loc.T(nom)}",
                TextAlign = ContentAlignment.MiddleLeft,
                Width = 206,
                Height = 40,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Sidebar,
                ForeColor = Theme.Text,
                Font = Theme.F(10),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 2),
                UseVisualStyleBackColor = false
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 234, 246);
            btn.Click += (s, e) => Aller(nom);
            _nav[nom] = btn;
            navPanel.Controls.Add(btn);
        }
        menu.Controls.Add(navPanel);
        // Users without the settings right do not see the Paramètres button; Aller refuses that
        // page for them as well.
        if (_nav.TryGetValue("Paramètres", out var btnParam)) btnParam.Visible = Droits.Parametres;
        MajBoutonMaj();

        // The licence badge sits at the bottom of the sidebar, and a click on either the panel or
        // its label opens the licence window.
        _cadreLicence = new Panel
        {
            Dock = DockStyle.Bottom, Height = 48, BackColor = Theme.Sidebar,
            Padding = new Padding(10, 4, 10, 8), Cursor = Cursors.Hand
        };
        _lblLicence = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomCenter,
            Font = Theme.F(9, FontStyle.Bold), Cursor = Cursors.Hand
        };
        _cadreLicence.Controls.Add(_lblLicence);
        _cadreLicence.Click += (s, e) => OuvrirLicence();
        _lblLicence.Click += (s, e) => OuvrirLicence();
        menu.Controls.Add(_cadreLicence);
        // The first badge is drawn here; the five-minute timer and every licence window redraw it
        // later.
        MajLicence();

        // Docked to the bottom after the licence badge, so the logo takes the very bottom and the
        // badge sits above it, with the navigation filling the rest.
        var logoPanel = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Theme.Sidebar, Padding = new Padding(8) };
        logoPanel.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = ChargerLogo(), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Sidebar });
        menu.Controls.Add(logoPanel);

        // Docking is laid out from the back of the z-order, so the menu strip added last takes the
        // top, the header goes under it and the sidebar to the left; bringing contenu to the front
        // makes it fill only the space left over.
        Controls.Add(contenu);
        Controls.Add(menu);
        Controls.Add(header);
        Controls.Add(ConstruireMenu());
        contenu.BringToFront();
        // Any close, including logout or language change, saves first; Enregistrer skips the write
        // after a restore.
        FormClosing += (s, e) => Enregistrer();
        // The overview page is the start page and sets _courante before any refresh can look it
        // up.
        Aller("Vue générale");
        MajNotifications();
        // Les alertes ne doivent pas attendre un changement de données.
        var minuteur = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 };
        // Every 5 × 60 × 1000 = 300,000 ms the bell count and the licence badge are recomputed, so
        // a due date or a trial day passing is shown without any edit.
        minuteur.Tick += (s, e) => { MajNotifications(); MajLicence(); };
        minuteur.Start();
        FormClosed += (s, e) => minuteur.Stop();
        // Première vérification : peu après l'ouverture (réseau disponible), puis toutes les 6 heures.
        var minuteurMaj = new System.Windows.Forms.Timer { Interval = 4000 };
        // The first tick comes 4 seconds after opening; it then stretches the interval to 6 × 3600
        // × 1000 = 21,600,000 ms, so later checks run every six hours.
        minuteurMaj.Tick += async (s, e) =>
        {
            // The interval is changed before the check so a slow or failing check still leaves the
            // six-hour rhythm; errors of automatic checks are dropped and only change the
            // indicator.
            minuteurMaj.Interval = 6 * 3600 * 1000;
            if (Data.Parametres.MajAuto) { try { await VerifierMajAsync(false); } catch { } }
        };
        minuteurMaj.Start();
        FormClosed += (s, e) => minuteurMaj.Stop();
        // Once the window is visible, a read-only licence opens the licence window straight away,
        // then the online licence ping runs.
        Shown += async (s, e) =>
        {
            if (Licence.LectureSeule) OuvrirLicence();
            await LicenceEnLigne.PingAsync();
        };
    }

    // ===== Mises à jour =====

    private Cloche? _cloche;  // notifications, dans l'en-tête
    /// <summary>
    /// One tooltip provider reused for the licence badge by every MajLicence call.
    /// </summary>
    private readonly ToolTip _infoLicence = new();
    private IndicateurMaj? _btnMaj;  // indicateur de mise à jour, dans l'en-tête
    private InfoMaj? _majDispo;       // mise à jour en attente de téléchargement
    /// <summary>
    /// Guards against two checks or downloads at once; VerifierMajAsync and ProposerMajAsync both
    /// return early while it is set.
    /// </summary>
    private bool _majEnCours;
    /// <summary>
    /// Message of the last failed check, or null after a successful one; it makes the indicator
    /// show offline.
    /// </summary>
    private string? _majErreur;
    /// <summary>
    /// True once a check has succeeded, so the indicator can tell "up to date" from "never
    /// checked".
    /// </summary>
    private bool _majVerifiee;

    /// <summary>
    /// Colours and text come from Licence.Statut: green for Pro, blue for Basic, amber with the
    /// days left for a trial, and any other status gets the red style with the activation text.
    /// </summary>
    private void MajLicence()
    {
        if (_lblLicence == null) return;
        var s = Licence.Statut;
        var (fond, texte) = s switch
        {
            StatutLicence.Pro => (Color.FromArgb(220, 252, 231), Theme.Green),
            StatutLicence.Basic => (Color.FromArgb(219, 234, 254), Theme.Blue),
            StatutLicence.Essai => (Color.FromArgb(254, 243, 199), Color.FromArgb(180, 83, 9)),
            _ => (Color.FromArgb(254, 226, 226), Theme.Red)
        };
        _lblLicence.BackColor = fond;
        _lblLicence.ForeColor = texte;
        _lblLicence.Text = s switch
        {
            StatutLicence.Pro => Loc.T("✔  Édition Pro"),
            StatutLicence.Basic => Loc.T("Édition Basic"),
            StatutLicence.Essai => Loc.T($"Essai : {Licence.JoursRestants} j restants"),
            _ => Loc.T("Essai terminé — Activer")
        };
        _infoLicence.SetToolTip(_lblLicence, Loc.T("Cliquer pour ouvrir la fenêtre Licence"));
    }

    /// <summary>
    /// After the licence window closes the badge and the current page are redrawn, since activation
    /// can change what the page may show.
    /// </summary>
    private void OuvrirLicence()
    {
        LicenceUi.Ouvrir(this);
        MajLicence();
        RafraichirPage();
    }

    /// <summary>
    /// Shows the licence refusal with its message, then redraws like OuvrirLicence because the user
    /// may have activated from that window.
    /// </summary>
    private void BloquerLicence(string message)
    {
        LicenceUi.Refuser(this, message);
        MajLicence();
        RafraichirPage();
    }

    /// <summary>
    /// Picks the indicator state by priority: a given text means work in progress; otherwise a
    /// pending update, then a successful check with no error ("up to date"), and else offline.
    /// </summary>
    private void MajBoutonMaj(string? texte = null)
    {
        if (_btnMaj == null) return;
        // Used for "Recherche…" and download progress; it returns before the pending update can
        // override the text.
        if (texte != null)
        {
            _btnMaj.Etat = EtatMaj.EnCours;
            _btnMaj.Libelle = texte;
            _btnMaj.Infobulle = texte;
            return;
        }
        if (_majDispo != null)
        {
            _btnMaj.Etat = EtatMaj.Disponible;
            _btnMaj.Libelle = "Mise à jour " + _majDispo.Version + " disponible";
            _btnMaj.Infobulle = $"Version {_majDispo.Version} disponible " +
                $"(installée : {MiseAJour.CouranteTexte})" +
                (string.IsNullOrWhiteSpace(_majDispo.Notes) ? "" : "\n\nNouveautés :\n" + _majDispo.Notes.Trim()) +
                "\n\nCliquer pour installer";
        }
        else if (_majVerifiee && _majErreur == null)
        {
            _btnMaj.Etat = EtatMaj.AJour;
            _btnMaj.Libelle = "À jour";
            _btnMaj.Infobulle = "Aucune mise à jour : DigiFiscal " + MiseAJour.CouranteTexte + " est à jour.\nCliquer pour revérifier.";
        }
        else
        {
            // Offline covers both a failed check, with a retry tooltip, and no check done yet,
            // with the installed version in the tooltip.
            _btnMaj.Etat = EtatMaj.HorsLigne;
            _btnMaj.Libelle = "Hors ligne";
            _btnMaj.Infobulle = _majErreur != null ? "Pas de connexion : impossible de vérifier les mises à jour.\nCliquer pour réessayer." : "Mises à jour non vérifiées (v" + MiseAJour.CouranteTexte + ").\nCliquer pour vérifier.";
        }
    }

    /// <summary>Interroge le serveur. <paramref name="manuel"/> : annonce le résultat même s'il n'y a rien.</summary>
    public async Task VerifierMajAsync(bool manuel)
    {
        // A second call during a check or download does nothing, not even for a manual request.
        if (_majEnCours) return;
        _majEnCours = true;
        MajBoutonMaj("Recherche…");
        try
        {
            // An empty stored URL, or one ending with the given path, is replaced by the default
            // of a new Parametres, and the replacement is written back into the settings.
            var url = Data.Parametres.UrlMiseAJour;
            if (string.IsNullOrWhiteSpace(url) || url.EndsWith("/digifiscal/update/version.json", StringComparison.OrdinalIgnoreCase))
                Data.Parametres.UrlMiseAJour = url = new Parametres().UrlMiseAJour;
            // A null result is treated as "no update", which drives both the indicator and the
            // manual message.
            _majDispo = await MiseAJour.VerifierAsync(url);
            _majErreur = null;
            _majVerifiee = true;
            MajBoutonMaj();
            // The flag is cleared before offering the install because ProposerMajAsync returns at
            // once while it is set; automatic checks only light up the indicator.
            if (_majDispo != null) { if (manuel) { _majEnCours = false; await ProposerMajAsync(); } }
            else if (manuel) Loc.Box("DigiFiscal est à jour (version " + MiseAJour.CouranteTexte + ").", "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // A failed check forgets any earlier found update, so the indicator falls back to
            // offline.
            _majDispo = null;
            _majErreur = ex.Message;
            MajBoutonMaj();
            if (manuel) Loc.Box("Recherche impossible : " + ex.Message, "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _majEnCours = false; }
    }

    /// <summary>
    /// Asks before installing; on yes it saves, backs up the database tagged "avant_maj", downloads
    /// with progress on the indicator, applies the package and exits the application.
    /// </summary>
    private async Task ProposerMajAsync()
    {
        var info = _majDispo;
        // Reads the pending update into a local so a check finishing meanwhile cannot change it
        // under this call.
        if (info == null || _majEnCours) return;
        var notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\nNouveautés :\n" + info.Notes.Trim();
        if (Loc.Box($"La version {info.Version} est disponible (version installée : {MiseAJour.CouranteTexte}).{notes}\n\nTélécharger et installer maintenant ?\nUne sauvegarde des données est faite avant, puis l'application redémarre.",
            "Mise à jour", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        _majEnCours = true;
        try
        {
            Enregistrer();
            DataStore.SauvegarderMaintenant("avant_maj");
            // Progress<int> reports on the UI thread, so each percentage, for example 42, becomes
            // "Téléchargement 42 %" on the indicator.
            var progres = new Progress<int>(p => MajBoutonMaj($"Téléchargement {p} %"));
            MajBoutonMaj("Téléchargement…");
            // Application.Exit only runs if download and apply both succeed; any failure reaches
            // the catch and the application keeps running.
            MiseAJour.Appliquer(await MiseAJour.TelechargerAsync(info, progres));
            Application.Exit();
        }
        catch (Exception ex)
        {
            Loc.Box("Mise à jour impossible : " + ex.Message, "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // After the box: a progress report still queued runs while it shows and would stay.
            MajBoutonMaj();
        }
        finally { _majEnCours = false; }
    }

    /// <summary>
    /// Looks first for logo.png next to the executable, then for an embedded resource of the same
    /// name, and returns null when neither exists.
    /// </summary>
    public static Image? ChargerLogo()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "logo.png");
            // The file is read fully into memory so the image does not keep the file open; an
            // unreadable file falls through to the embedded logo.
            if (File.Exists(p)) return Image.FromStream(new MemoryStream(File.ReadAllBytes(p)));
        }
        catch { }
        using var flux = typeof(MainForm).Assembly.GetManifestResourceStream("logo.png");
        if (flux == null) return null;
        // The copy is not disposed because an image made by Image.FromStream needs its stream for
        // as long as it lives.
        var copie = new MemoryStream();
        flux.CopyTo(copie);
        copie.Position = 0;
        return Image.FromStream(copie);
    }

    /// <summary>Saves, then copies the database into Sauvegardes (Fichier menu and Paramètres page).</summary>
    public void SauvegarderMaintenant() { Enregistrer(); DataStore.SauvegarderMaintenant("manuel"); Loc.Box("Sauvegarde créée dans le dossier Sauvegardes.", "Sauvegarde"); }

    /// <summary>
    /// Builds the File, Navigation, Tools and Help menus; the items that need a right are disabled
    /// rather than hidden, and each click goes through Item so errors become a message box.
    /// </summary>
    private MenuStrip ConstruireMenu()
    {
        var menu = new MenuStrip { Dock = DockStyle.Top, Font = Theme.F(9.5f), BackColor = Color.White, RenderMode = ToolStripRenderMode.System };

        var fichier = new ToolStripMenuItem("&Fichier");
        fichier.DropDownItems.Add(Item("Ajouter une société…", AjouterSociete, Keys.Control | Keys.N));
        // Index 0 is the "Ajouter une société" item added just above, so this line depends on it
        // staying first.
        fichier.DropDownItems[0].Enabled = Droits.ModifierSociete;
        fichier.DropDownItems.Add(Item("Nouvelle déclaration…", () => NouvelleDeclaration(), Keys.Control | Keys.D));
        fichier.DropDownItems.Add(new ToolStripSeparator());
        fichier.DropDownItems.Add(Item("Enregistrer", () => Enregistrer(), Keys.Control | Keys.S));
        var sauver = Item("Sauvegarder maintenant", SauvegarderMaintenant);
        sauver.Enabled = Droits.SauvegarderManuel;
        fichier.DropDownItems.Add(sauver);
        var restaurer = Item("Restaurer une sauvegarde…", () => Aller("Paramètres"), Keys.None);
        restaurer.Enabled = Droits.Restaurer;
        fichier.DropDownItems.Add(restaurer);
        fichier.DropDownItems.Add(Item("Ouvrir le dossier des données", () => Ouvrir(Path.GetDirectoryName(DataStore.FichierDb)!), Keys.None));
        fichier.DropDownItems.Add(new ToolStripSeparator());
        var gererUsers = Item("Utilisateurs et droits…", OuvrirUtilisateurs);
        // Managing users needs the right, protection turned on and a logged-in user, all three.
        gererUsers.Enabled = Droits.GererUtilisateurs && Data.ProtectionActive && Session.Courant != null;
        fichier.DropDownItems.Add(gererUsers);
        // Local mode offers to turn protection on; a logged-in session offers password change and
        // logout, plus turning protection off for those who may manage users.
        if (Session.Courant == null)
            fichier.DropDownItems.Add(Item("Protéger l'application par mot de passe…", ActiverProtection));
        else
        {
            fichier.DropDownItems.Add(Item("Changer mon mot de passe…", ChangerMonMotDePasse));
            fichier.DropDownItems.Add(Item("Se déconnecter", SeDeconnecter));
            if (Droits.GererUtilisateurs) fichier.DropDownItems.Add(Item("Désactiver la protection par mot de passe…", DesactiverProtection));
        }
        fichier.DropDownItems.Add(new ToolStripSeparator());
        fichier.DropDownItems.Add(Item("Quitter", () => Close(), Keys.Alt | Keys.F4));

        var nav = new ToolStripMenuItem("&Navigation");
        int i = 0;
        foreach (var (nom, icone) in ItemsMenu)
        {
            // The first eight entries get Ctrl+1 to Ctrl+8 by adding the index to Keys.D1; for
            // example index 2, "Déclarations", gets Ctrl+3. ItemsMenu has eight entries, so each
            // one has a shortcut.
            var keys = i < 8 ? Keys.Control | (Keys)((int)Keys.D1 + i) : Keys.None;
            var it = Item(icone + "  " + Loc.T(nom), () => Aller(nom), keys);
            if (nom == "Paramètres") it.Enabled = Droits.Parametres;
            nav.DropDownItems.Add(it);
            i++;
        }

        var outils = new ToolStripMenuItem("&Outils");
        outils.DropDownItems.Add(Item("Simulateurs", () => Aller("Simulateurs")));
        outils.DropDownItems.Add(Item("Formulaires officiels (Documents)", () => Aller("Documents")));
        var pParam = Item("Paramètres et règles fiscales", () => Aller("Paramètres"));
        pParam.Enabled = Droits.Parametres;
        outils.DropDownItems.Add(pParam);
        var posPdf = Item("Positionnement du texte des PDF…", () =>
        {
            using var dlgPos = new PositionnementForm(this);
            dlgPos.ShowDialog(this);
        });
        posPdf.Enabled = Droits.Parametres;
        outils.DropDownItems.Add(posPdf);
        outils.DropDownItems.Add(new ToolStripSeparator());
        outils.DropDownItems.Add(Item(Loc.Ar ? "Français (Langue)" : "العربية (Langue)", ChangerLangue));

        var aide = new ToolStripMenuItem("&Aide");
        aide.DropDownItems.Add(Item("Rechercher les mises à jour…", () => VerifierMajAsync(true)));
        aide.DropDownItems.Add(Item("Licence…", OuvrirLicence));
        aide.DropDownItems.Add(new ToolStripSeparator());
        aide.DropDownItems.Add(Item("Guide utilisateur", () => OuvrirGuide(), Keys.F1));
        aide.DropDownItems.Add(Item("Raccourcis clavier", () => OuvrirGuide("Raccourcis clavier")));
        aide.DropDownItems.Add(Item("Dépannage", () => OuvrirGuide("Dépannage")));
        aide.DropDownItems.Add(new ToolStripSeparator());
        aide.DropDownItems.Add(Item("Page officielle DGI (formulaires)", () => Ouvrir(Catalogue.PageDgi)));
        aide.DropDownItems.Add(Item("ZENTATIX — zentatix.dz", () => Ouvrir("https://zentatix.dz")));
        aide.DropDownItems.Add(new ToolStripSeparator());
        aide.DropDownItems.Add(Item("À propos", () => Loc.Box($"DigiFiscal {MiseAJour.CouranteTexte}\nAide à la préparation des déclarations fiscales DGI (Algérie).\nNe remplace pas la télédéclaration.\n\n{Licence.Libelle(Licence.Statut)}\n\nZENTATIX — zentatix.dz", "À propos", MessageBoxButtons.OK, MessageBoxIcon.Information)));

        // Setting MainMenuStrip lets the form route the menu's keyboard shortcuts.
        menu.Items.AddRange([fichier, nav, outils, aide]);
        MainMenuStrip = menu;
        return menu;
    }

    // ===== Sécurité : protection, rôles, déconnexion =====

    private void ChangerLangue()
    {
        // Saves the opposite language and closes; the flag tells the code waiting on this window
        // to reopen it in the new language.
        Loc.Definir(!Loc.Ar);
        ChangementLangue = true;
        Close();
    }

    /// <summary>
    /// Local mode shows two disabled status lines and the protect action; a session shows the name,
    /// role and login as disabled lines, then the account actions.
    /// </summary>
    private ContextMenuStrip ConstruireMenuUtilisateur()
    {
        var menu = new ContextMenuStrip { Font = Theme.F(9.5f) };
        var u = Session.Courant;
        if (u == null)
        {
            menu.Items.Add(new ToolStripMenuItem("Application non protégée") { Enabled = false });
            menu.Items.Add(new ToolStripMenuItem("Accessible sans mot de passe") { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("🔒  Protéger l'application par mot de passe…", null, (s, e) => ActiverProtection());
            return menu;
        }
        menu.Items.Add(new ToolStripMenuItem(u.NomComplet) { Enabled = false });
        menu.Items.Add(new ToolStripMenuItem(u.Role.Libelle() + "  ·  " + u.Login) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Changer mon mot de passe…", null, (s, e) => ChangerMonMotDePasse());
        if (Droits.GererUtilisateurs)
        {
            menu.Items.Add("Utilisateurs et droits…", null, (s, e) => OuvrirUtilisateurs());
            menu.Items.Add("Désactiver la protection par mot de passe…", null, (s, e) => DesactiverProtection());
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Se déconnecter", null, (s, e) => SeDeconnecter());
        return menu;
    }

    /// <summary>
    /// Does nothing during a session, since protection is already on.
    /// </summary>
    private void ActiverProtection()
    {
        if (Session.Courant != null) return;
        // If an active administrator already exists, the existing accounts are reused after
        // confirmation; otherwise the first-launch dialog creates one and it is added to the
        // users.
        if (Data.Utilisateurs.Any(x => x.Actif && x.Role == Role.Administrateur))
        {
            if (Loc.Box("Réactiver la protection avec les comptes existants ?\n\nL'application sera relancée sur l'écran de connexion.",
                "Protection", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        }
        else
        {
            using var dlg = new PremierLancementForm();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            Data.Utilisateurs.Add(dlg.Resultat!);
        }
        // Protection is saved before closing, so the next start goes through the login screen with
        // the accounts just kept or created.
        Data.ProtectionActive = true;
        Enregistrer();
        Loc.Box("Protection activée. Connectez-vous avec votre identifiant et votre mot de passe.", "Protection");
        Deconnexion = true;
        Close();
    }

    /// <summary>
    /// Needs a session and the user-management right, then a password confirmation; the accounts
    /// stay stored and only the protection flag changes.
    /// </summary>
    private void DesactiverProtection()
    {
        if (Session.Courant == null || !Droits.GererUtilisateurs) { Droits.Refuser(); return; }
        // The using statement without braces covers the if, so the dialog is disposed before the
        // flag changes.
        using (var dlg = new ConfirmerMotDePasseForm(Session.Courant, "Désactiver la protection",
            "L'application s'ouvrira sans identifiant ni mot de passe. Les comptes sont conservés."))
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Data.ProtectionActive = false;
        Enregistrer();
        Loc.Box("Protection désactivée. L'application s'ouvrira directement au prochain lancement.", "Protection");
        Deconnexion = true;
        Close();
    }

    /// <summary>
    /// The dialog changes the current user's password; only an OK result is saved and confirmed.
    /// </summary>
    private void ChangerMonMotDePasse()
    {
        if (Session.Courant == null) return;
        using var dlg = new MotDePasseForm(Session.Courant, true);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Enregistrer();
        Loc.Box("Votre mot de passe a été modifié.", "Compte");
    }

    /// <summary>
    /// Repeats the rights check here as well as in the menus.
    /// </summary>
    private void OuvrirUtilisateurs()
    {
        if (!Droits.GererUtilisateurs) { Droits.Refuser(); return; }
        using var dlg = new UtilisateursForm(this);
        dlg.ShowDialog(this);
    }

    /// <summary>After a restore: closes without saving; Program.Main restarts on the restored data, login included.</summary>
    public void RedemarrerApresRestauration()
    {
        Restauration = true;
        Deconnexion = true;
        Close();
    }

    /// <summary>
    /// Asks for confirmation; in local mode there is nothing to log out from.
    /// </summary>
    private void SeDeconnecter()
    {
        if (Session.Courant == null) return;
        if (Loc.Box("Se déconnecter ?", "DigiFiscal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Deconnexion = true;
        Close();
    }

    /// <summary>
    /// A null section opens the guide at its start; the Help menu passes section titles for the
    /// shortcuts and troubleshooting parts.
    /// </summary>
    private void OuvrirGuide(string? section = null)
    {
        using var g = new GuideForm(section);
        g.ShowDialog(this);
    }

    // ===== Navigation =====

    private static readonly (string Nom, string Icone)[] ItemsMenu =
    [
        ("Vue générale", "▦"),
        ("Mes sociétés", "🏢"),
        ("Déclarations", "📄"),
        ("Paiements", "💳"),
        ("Échéances", "📅"),
        ("Documents", "📁"),
        ("Simulateurs", "🧮"),
        ("Paramètres", "⚙"),
    ];

    /// <summary>
    /// Any name not listed, "Paramètres" included, gives the settings page, so a misspelled name
    /// also opens that page.
    /// </summary>
    private Page CreerPage(string nom) => nom switch
    {
        "Vue générale" => new VueGeneralePage(this),
        "Mes sociétés" => new SocietesPage(this),
        "Déclarations" => new DeclarationsPage(this),
        "Paiements" => new PaiementsPage(this),
        "Échéances" => new EcheancesPage(this),
        "Documents" => new DocumentsPage(this),
        "Simulateurs" => new SimulateursPage(this),
        _ => new ParametresPage(this)
    };

    /// <summary>Met <paramref name="vue"/> seule dans le cadre principal.</summary>
    private void PlacerDansCadre(Control vue)
    {
        // Clear only detaches the controls. Cached pages in _pages are reused on the next visit,
        // so they must not be disposed here; a payment page or company form left open is released.
        foreach (Control c in contenu.Controls.Cast<Control>().Except(_pages.Values).ToList()) c.Dispose();
        // Clear only detaches what is left; the loop above has already disposed everything that is
        // not a cached page.
        contenu.Controls.Clear();
        contenu.Controls.Add(vue);
    }

    /// <summary>
    /// Checks the settings right, takes or creates the cached page, shows it, highlights its
    /// sidebar button and refreshes it on every visit.
    /// </summary>
    public void Aller(string nom)
    {
        if (nom == "Paramètres" && !Droits.Parametres) { Droits.Refuser(); return; }
        // A page is created once per window and kept, so its state survives leaving and coming
        // back.
        if (!_pages.TryGetValue(nom, out var page))
        {
            page = CreerPage(nom);
            _pages[nom] = page;
        }
        PlacerDansCadre(page);
        // The cleared page may have held the focus: the frame takes it, so shortcuts still reach the window.
        contenu.Focus();
        _courante = nom;
        // Only the button whose key equals the name is bold and blue; names without a button, like
        // a company form, leave none highlighted.
        foreach (var (k, b) in _nav)
        {
            bool actif = k == nom;
            b.ForeColor = actif ? Theme.Blue : Theme.Text;
            b.Font = Theme.F(10, actif ? FontStyle.Bold : FontStyle.Regular);
            b.BackColor = actif ? Color.FromArgb(226, 234, 246) : Theme.Sidebar;
        }
        // Refreshing on each visit makes a cached page show changes made elsewhere since it was
        // last visible.
        page.Rafraichir();
    }

    /// <summary>Ouvre la saisie paiement dans le cadre principal (plus de fenêtre séparée).</summary>
    public void OuvrirPaiement(Declaration d, int tranche, decimal montant)
    {
        // Declared before construction so the closing callback can refer to the page it belongs
        // to.
        SaisiePaiementPage page = null!;
        page = new SaisiePaiementPage(this, d, tranche, montant, () =>
        {
            // When entry ends, the page is removed and disposed here, then the payments page is
            // shown.
            contenu.Controls.Remove(page);
            page.Dispose();
            Aller("Paiements");
        });
        PlacerDansCadre(page);
    }

    /// <summary>
    /// Refreshes the page named by _courante; it does nothing before the first navigation or when
    /// that name has no cached page.
    /// </summary>
    public void RafraichirPage()
    {
        if (_pages.TryGetValue(_courante, out var p)) p.Rafraichir();
    }

    /// <summary>
    /// Single save point for the window: writes all data, then recounts the bell because due items
    /// depend on that data.
    /// </summary>
    public void Enregistrer()
    {
        // After a restore the data in memory is the old data: it must not overwrite the restored base.
        if (Restauration) return;
        DataStore.Enregistrer(Data);
        MajNotifications();
    }

    private void MajNotifications()
    {
        if (_cloche == null) return;
        // Only notifications with Gravite above zero count on the bell; AfficherNotifications
        // lists every one.
        _cloche.Nombre = Notifications.Calculer(Data, DateTime.Today).Count(n => n.Gravite > 0);
    }

    /// <summary>
    /// Builds a fresh popup of notification cards each time the bell is clicked, sized for at most
    /// six cards with scrolling beyond that.
    /// </summary>
    private void AfficherNotifications()
    {
        var ns = Notifications.Calculer(Data, DateTime.Today);
        const int LARGEUR = 410, HAUTEUR_CARTE = 58, MARGE = 8, EN_TETE = 46;
        // Clamped to 1..6: no notification still leaves room for one line, and more than six
        // scroll.
        int visibles = Math.Max(1, Math.Min(ns.Count, 6));
        // Height is 46 + visibles × 66 + 8; with three notifications that gives 46 + 198 + 8 = 252
        // pixels, and with none 46 + 66 + 8 = 120.
        var panel = new Panel { Size = new Size(LARGEUR, EN_TETE + visibles * (HAUTEUR_CARTE + MARGE) + MARGE), BackColor = Color.White };
        var drop = new ToolStripDropDown { AutoClose = true, Padding = Padding.Empty };
        // Couleurs uniformes du popup (sinon le ToolStrip peint sa propre bordure claire).
        drop.BackColor = Color.White;
        var flux = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White,
            Padding = new Padding(8, 6, 0, 6)
        };
        // The empty case shows a single message; the loop below then adds nothing.
        if (ns.Count == 0)
            flux.Controls.Add(new Label { Text = "Aucune notification : tout est à jour.", ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(8, 14, 0, 0) });
        foreach (var n in ns)
        {
            var carte = new Panel
            {
                Size = new Size(LARGEUR - 38, HAUTEUR_CARTE),
                Margin = new Padding(0, 0, 0, MARGE),
                BackColor = Color.FromArgb(248, 250, 252),
                Cursor = n.Page != null ? Cursors.Hand : Cursors.Default
            };
            var barre = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = n.Couleur };
            var bTitre = new Label
            {
                Text = n.Titre, Font = Theme.F(9.5f, FontStyle.Bold), AutoSize = false, AutoEllipsis = true,
                Location = new Point(14, 8), Size = new Size(LARGEUR - 60, 20), BackColor = Color.Transparent
            };
            var bDetail = new Label
            {
                Text = n.Detail, ForeColor = Theme.Muted, Font = Theme.F(8.5f), AutoSize = false, AutoEllipsis = true,
                Location = new Point(14, 31), Size = new Size(LARGEUR - 60, 20), BackColor = Color.Transparent
            };
            carte.Controls.Add(bTitre);
            carte.Controls.Add(bDetail);
            carte.Controls.Add(barre);
            // Cards with a target page navigate on a click anywhere on them, including the labels
            // and the colour bar, which would otherwise take the click themselves.
            if (n.Page != null)
            {
                var page = n.Page;
                foreach (Control c in new Control[] { carte, bTitre, bDetail, barre })
                    c.Click += (s, e) => { drop.Close(); Aller(page); };
            }
            flux.Controls.Add(carte);
        }
        var entete = new Label
        {
            Text = ns.Count == 0 ? "Notifications" : $"Notifications ({ns.Count})",
            Dock = DockStyle.Top, Height = EN_TETE - 6, Font = Theme.F(11, FontStyle.Bold), ForeColor = Theme.Navy,
            Padding = new Padding(14, 12, 0, 0), BackColor = Color.White
        };
        // The header is added after the scrolling list so it docks at the top first and the list
        // fills the rest.
        panel.Controls.Add(flux);
        panel.Controls.Add(entete);
        // Its cards are released once the popup is closed, after the click that closed it is over.
        // The drop-down itself is kept: Mono's message loop may still reach it after a card's click.
        drop.Closed += (_, _) => BeginInvoke(new Action(panel.Dispose));
        // The popup is no child of the form, so the form's translation never reaches it.
        Loc.Appliquer(panel);
        // The host is sized to the panel by hand because AutoSize is off.
        drop.Items.Add(new ToolStripControlHost(panel) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = panel.Size });
        // align sur le bord droit de la cloche, juste en dessous
        drop.Show(_cloche!, new Point(_cloche!.Width - panel.Width, _cloche.Height + 6));
    }

    /// <summary>Filtre commun de l'espace de travail : une société, ou toutes (null). Même à la réouverture.</summary>
    public Guid? FiltreId { get; private set; }
    /// <summary>
    /// Raised by every SetFiltre call, even when the id is unchanged.
    /// </summary>
    public event Action? FiltreChange;

    /// <summary>
    /// Stores the shared company filter and tells the subscribed pages; null means all companies.
    /// </summary>
    public void SetFiltre(Guid? id)
    {
        FiltreId = id;
        FiltreChange?.Invoke();
    }

    /// <summary>
    /// Returns null when no company has that id; NomSociete then shows "?".
    /// </summary>
    public Contribuable? Societe(Guid id) => Data.Societes.FirstOrDefault(x => x.Id == id);
    public string NomSociete(Declaration d) => Societe(d.SocieteId)?.Nom ?? "?";

    /// <summary>
    /// Opens a company's file by narrowing the filter to it and going to the declarations page.
    /// </summary>
    public void OuvrirDossier(Contribuable c)
    {
        SetFiltre(c.Id);
        Aller("Déclarations");
    }

    /// <summary>
    /// Checks rights, then a read-only licence, then the company limit, and only then opens an
    /// empty company form in the frame.
    /// </summary>
    public void AjouterSociete()
    {
        if (!Droits.ModifierSociete) { Droits.Refuser(); return; }
        if (Licence.LectureSeule) { BloquerLicence(LicenceUi.MessageEssaiTermine); return; }
        // Only companies whose regime the licence allows are counted; for example with MaxSocietes
        // 1 and one such company already stored, the new one is refused.
        if (Data.Societes.Count(x => Licence.RegimeAutorise(x.Regime)) >= Licence.MaxSocietes)
        {
            BloquerLicence("L'édition Basic est limitée à une société. Passez à l'édition Pro pour en gérer plusieurs.");
            return;
        }
        var c = new Contribuable();
        var dlg = new SocieteForm(c, nouveau: true, supprimable: false);
        // The new company is added and saved only if the form ends with OK.
        AfficherDansFenetre(dlg, ok => { if (ok) { Data.Societes.Add(c); Enregistrer(); } });
    }

    /// <summary>Affiche un formulaire de saisie dans le cadre principal (plus de fenêtre séparée). <paramref name="apres"/> reçoit OK ou non.</summary>
    private void AfficherDansFenetre(SocieteForm f, Action<bool> apres)
    {
        // The return page is taken before the form replaces the view; _courante is not changed by
        // placing the form, so it still names the page the user came from.
        string retour = string.IsNullOrEmpty(_courante) ? "Mes sociétés" : _courante;
        // A form must stop being top-level before it can be a child control in the frame.
        f.TopLevel = false;
        f.FormBorderStyle = FormBorderStyle.None;
        f.Dock = DockStyle.Fill;
        PlacerDansCadre(f);
        // The callback runs before the form is removed, so it can still read the form's results;
        // navigating back then refreshes the page.
        f.Termine += ok =>
        {
            apres(ok);
            contenu.Controls.Remove(f);
            f.Dispose();
            Aller(retour);
        };
        f.Show();
    }

    /// <summary>
    /// Edits a deep copy so a cancelled form leaves the stored company untouched; on OK either
    /// deletes the company with its declarations or copies each field back.
    /// </summary>
    public void ModifierSociete(Contribuable c)
    {
        if (!Droits.ModifierSociete) { Droits.Refuser(); return; }
        if (Licence.LectureSeule) { BloquerLicence(LicenceUi.MessageEssaiTermine); return; }
        // The JSON round trip gives an independent copy, including nested values, that the form
        // can change freely.
        var copie = JsonSerializer.Deserialize<Contribuable>(JsonSerializer.Serialize(c))!;
        // Deletion is offered only when more than one company exists and the user may delete
        // companies.
        var dlg = new SocieteForm(copie, nouveau: false, supprimable: Data.Societes.Count > 1 && Droits.SupprimerSociete);
        AfficherDansFenetre(dlg, ok =>
        {
            if (!ok) return;
            if (dlg.Supprimer)
            {
                // Attachment files of each declaration of the company are deleted before the
                // declarations themselves are removed from the data.
                foreach (var d in Data.Declarations.Where(x => x.SocieteId == c.Id)) DataStore.SupprimerJustificatifs(d.Id);
                Data.Declarations.RemoveAll(d => d.SocieteId == c.Id);
                Data.Societes.Remove(c);
                if (FiltreId == c.Id) SetFiltre(null);
            }
            else
            {
                // Fields are copied one by one onto the existing object so every other reference
                // to it sees the change; a field left out of this list keeps its old value.
                c.Nom = copie.Nom;
                c.NIF = copie.NIF;
                c.NIS = copie.NIS;
                c.Regime = copie.Regime;
                c.Wilaya = copie.Wilaya;
                c.Structure = copie.Structure;
                c.Recette = copie.Recette;
                c.Commune = copie.Commune;
                c.BP = copie.BP;
                c.Email = copie.Email;
                c.WhatsApp = copie.WhatsApp;
                c.VilleAr = copie.VilleAr;
                c.CommuneAr = copie.CommuneAr;
                c.NIN = copie.NIN;
                c.NumArticle = copie.NumArticle;
                c.Activite = copie.Activite;
                c.DateDebutActivite = copie.DateDebutActivite;
                c.AdresseActivite = copie.AdresseActivite;
                c.AdresseDomicile = copie.AdresseDomicile;
                c.Exoneration = copie.Exoneration;
                c.Telephone = copie.Telephone;
                c.CodeActivite = copie.CodeActivite;
                c.ASalaries = copie.ASalaries;
                c.Cloturee = copie.Cloturee;
                c.DateCloture = copie.DateCloture;
                c.NouveauContribuable = copie.NouveauContribuable;
            }
            Enregistrer();
        });
    }

    /// <summary>Clôture (archive) ou réactive un contribuable : les sociétés clôturées disparaissent des listes actives.</summary>
    public void BasculerCloture(Contribuable c)
    {
        if (!Droits.ModifierSociete) { Droits.Refuser(); return; }
        // Archiving asks for confirmation and stamps today's date; reactivation needs no
        // confirmation and clears the date.
        if (!c.Cloturee)
        {
            if (Loc.Box($"Clôturer et archiver « {c.Nom} » ?\n\n" +
                "La société n'apparaîtra plus dans les échéances, les notifications ni dans la création de déclarations. " +
                "Ses données sont conservées et vous pouvez la réactiver à tout moment.",
                "Clôturer la société", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            c.Cloturee = true;
            c.DateCloture = DateTime.Today;
        }
        else
        {
            c.Cloturee = false;
            c.DateCloture = null;
        }
        Enregistrer();
        RafraichirPage();
    }

    /// <summary>
    /// With no arguments a blank wizard opens; existante edits a declaration and prefill starts
    /// from a due date, and each path is checked for rights and licence first.
    /// </summary>
    public void NouvelleDeclaration(Declaration? existante = null, Echeance? prefill = null)
    {
        // The "all companies archived" message only applies to a blank wizard; an edit or a
        // prefilled due date names its own company.
        if (existante == null && prefill == null && !Data.Societes.Any(x => !x.Cloturee))
        {
            Loc.Box("Aucune société active : toutes les sociétés sont archivées. Réactivez-en une dans Mes sociétés.",
                "Nouvelle déclaration");
            return;
        }
        if (existante != null && !Droits.ModifierDeclaration(existante)) { Droits.Refuser(); return; }
        if (Licence.LectureSeule) { BloquerLicence(LicenceUi.MessageEssaiTermine); return; }
        // Une déclaration attachée à une société hors licence ne sera pas rouverte : on refuse son édition.
        var rattachee = existante == null ? prefill?.Societe : Societe(existante.SocieteId);
        // A declaration tied to a company checks that company's licence; a blank wizard needs at
        // least one active company the licence allows.
        if (rattachee != null)
        {
            if (!Licence.SocieteAutorisee(Data, rattachee)) { BloquerLicence(LicenceUi.MessageSocieteVerrouillee); return; }
        }
        else if (!Data.Societes.Any(x => !x.Cloturee && Licence.SocieteAutorisee(Data, x)))
        {
            BloquerLicence("Aucune société disponible pour de nouvelles déclarations avec votre licence (édition Basic : une société IFU / auto-entrepreneur non archivée).");
            return;
        }
        // The wizard is modal; this method resumes only once it is closed.
        using var dlg = new DeclarationWizard(this, existante, prefill);
        dlg.ShowDialog(this);
        // Saves and refreshes after the wizard whatever its result.
        Enregistrer();
        RafraichirPage();
    }

    /// <summary>
    /// Local copy of an official form, kept in the persistent data folder.
    /// </summary>
    public string CheminLocal(Formulaire f) => Path.Combine(DataStore.DossierFormulaires, f.NomFichier);

    /// <summary>
    /// Trailing slashes are trimmed so exactly one separates the base and the file name, whether
    /// the setting ends with "/" or not.
    /// </summary>
    public string UrlServeur(Formulaire f) => Data.Parametres.UrlServeur.TrimEnd('/') + "/" + f.NomFichier;

    /// <summary>
    /// Hands a file, folder or address to the desktop; any error of the final attempt is shown in a
    /// box instead of being thrown.
    /// </summary>
    public static void Ouvrir(string cible)
    {
        try
        {
            // The inner catch only applies on Unix, where it retries through xdg-open with the
            // target in quotes; on other systems the first error goes straight to the outer catch.
            try { Process.Start(new ProcessStartInfo(cible) { UseShellExecute = true }); }
            // Mono starts the target itself instead of handing it to the desktop: xdg-open does.
            catch when (Environment.OSVersion.Platform == PlatformID.Unix) { Process.Start(new ProcessStartInfo("xdg-open", "\"" + cible + "\"") { UseShellExecute = false }); }
        }
        catch (Exception ex) { Loc.Box(ex.Message, "Ouverture impossible", MessageBoxButtons.OK, MessageBoxIcon.None); }
    }

    // ===== Remplissage des PDF officiels =====

    /// <summary>Toutes les déclarations du même exercice (pour le cumul annuel G#).</summary>
    private IEnumerable<Declaration> MemeExercice(Declaration d) =>
        Data.Declarations.Where(x => x.Code == d.Code && x.SocieteId == d.SocieteId
            && Echeances.AnneeFiscale(x.Periode) == Echeances.AnneeFiscale(d.Periode));

    /// <summary>
    /// A missing company is replaced by an empty one, so only the form code and the declaration
    /// decide whether filling is available.
    /// </summary>
    public bool PdfDisponible(Declaration d)
    {
        var c = Societe(d.SocieteId) ?? new Contribuable();
        return PdfRemplisseur.Valeurs(d.Code, c, d, MemeExercice(d)) != null;
    }

    /// <summary>Noms des champs AcroForm d'un PDF (null s'il n'est pas lisible).</summary>
    private static List<string>? NomsChamps(string chemin)
    {
        // Any error while reading the file, such as a missing or damaged file, gives null rather
        // than an exception.
        try
        {
            // Import mode opens the document read-only, which is enough to list the field names.
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(chemin, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            return doc.AcroForm?.Fields?.Names?.ToList();
        }
        catch { return null; }
    }

    /// <summary>Vrai si le PDF local expose tous les champs du modèle embarqué (sinon il est périmé).</summary>
    private static bool ChampsCompatibles(string local, string modele)
    {
        // An unreadable model, or one without fields, gives nothing to compare, so the local file
        // is accepted.
        var attendus = NomsChamps(modele);
        if (attendus == null || attendus.Count == 0) return true;
        try
        {
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(local, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var champs = doc.AcroForm?.Fields;
            // A local PDF without a form dictionary cannot hold the expected fields and counts as
            // outdated.
            if (champs == null) return false;
            return attendus.All(n => champs[n] != null);
        }
        catch { return false; }
    }

    /// <summary>Décalages saisis pour un formulaire, par clé de champ. Vide s'il n'y en a pas.</summary>
    public Dictionary<string, double[]> DecalagesPour(string code)
    {
        // Keys of DecalagesPdf are "code|field"; for code "G50" the key "G50|X1" gives the entry
        // "X1" with the same values.
        var res = new Dictionary<string, double[]>();
        string prefixe = code + "|";
        foreach (var kv in Data.Parametres.DecalagesPdf ?? new Dictionary<string, double[]>())
        {
            if (!kv.Key.StartsWith(prefixe, StringComparison.Ordinal)) continue;
            // Entries with fewer than two values are skipped.
            if (kv.Value == null || kv.Value.Length < 2) continue;
            res[kv.Key[prefixe.Length..]] = kv.Value;
        }
        return res;
    }

    /// <summary>Vrai si les deux fichiers sont de même taille ET même empreinte SHA-256.</summary>
    private static bool MemeContenu(string a, string b)
    {
        try
        {
            // The cheap size comparison runs first; hashing only happens for files of equal
            // length.
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fa = File.OpenRead(a);
            using var fb = File.OpenRead(b);
            return sha.ComputeHash(fa).SequenceEqual(sha.ComputeHash(fb));
        }
        catch { return false; }
    }

    /// <summary>
    /// Remplit le PDF officiel correspondant et l'enregistre. Le formulaire est lu sur le poste ;
    /// s'il y manque, il est téléchargé au premier usage depuis le serveur.
    /// </summary>
    public async Task<bool> GenererPdfAsync(Declaration d, string sortie)
    {
        // Checks the licence, fills the declaration's values, ensures a local copy of the form
        // that matches the embedded model, then writes the filled PDF to sortie; it returns false
        // after showing a message when anything stops it.
        var societe = Societe(d.SocieteId);
        // Read-only mode blocks every company; otherwise only a company the licence does not allow
        // is blocked. A declaration whose company no longer exists passes this check.
        if (Licence.LectureSeule || (societe != null && !Licence.SocieteAutorisee(Data, societe)))
        {
            BloquerLicence(Licence.LectureSeule ? LicenceUi.MessageEssaiTermine : LicenceUi.MessageSocieteVerrouillee);
            return false;
        }
        var f = Catalogue.Liste.FirstOrDefault(x => x.Code == d.Code);
        // The total is recomputed and stored on the declaration before filling, so the PDF shows
        // the amount from the current lines and rules.
        d.Total = Calcul.Total(d.Code, d.Lignes, Data.ReglesDe(d), out _, d.Regime);
        // Arabic place names are loaded first when the interface is in Arabic.
        if (Loc.Ar) await Geo.AssurerArAsync();
        var c = Societe(d.SocieteId) ?? new Contribuable();
        var valeurs = PdfRemplisseur.Valeurs(d.Code, c, d, MemeExercice(d));
        // A code missing from the catalogue or without filling values gives a message and no file.
        if (f == null || valeurs == null)
        {
            Loc.Box("Le remplissage PDF du formulaire " + d.Code + " n'est pas encore disponible.",
                "PDF", MessageBoxButtons.OK, MessageBoxIcon.None);
            return false;
        }
        try
        {
            // 1) Copie locale (dossier persistant des données)
            var embarque = Path.Combine(AppContext.BaseDirectory, "Formulaires", f.NomFichier);
            // The embedded form is copied to the data folder only when no local copy exists yet.
            if (!File.Exists(CheminLocal(f)) && File.Exists(embarque))
            {
                Directory.CreateDirectory(DataStore.DossierFormulaires);
                File.Copy(embarque, CheminLocal(f), true);
            }
            // Without a local copy or an embedded model, the form is downloaded once from the
            // server, with a 60-second timeout.
            if (!File.Exists(CheminLocal(f)))
            {
                Directory.CreateDirectory(DataStore.DossierFormulaires);
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                var octets = await http.GetByteArrayAsync(UrlServeur(f));
                await File.WriteAllBytesAsync(CheminLocal(f), octets);
            }
            // 2) Si le PDF du poste n'a pas tous les champs du modèle embarqué, il est périmé : on resynchronise.
            // When an embedded model exists, steps 2 and 3 together leave the local copy identical
            // to it. A downloaded or kept local file is therefore used as is only when there is no
            // embedded model.
            if (File.Exists(embarque) && !ChampsCompatibles(CheminLocal(f), embarque))
                File.Copy(embarque, CheminLocal(f), true);
            // 3) Mêmes champs mais contenu différent du modèle embarqué : on resynchronise aussi.
            if (File.Exists(embarque) && !MemeContenu(CheminLocal(f), embarque))
                File.Copy(embarque, CheminLocal(f), true);
            // Fills the local copy with the configured font size, per-field offsets and amount
            // alignment; the returned list names the fields that were not found.
            var manquants = PdfRemplisseur.Remplir(CheminLocal(f), sortie, valeurs, Data.Parametres.TaillePolicePdf, DecalagesPour(d.Code), Data.Parametres.MontantsAGauche);
            // Missing fields are reported but the PDF still counts as generated, so the caller
            // goes on to open it.
            if (manquants.Count > 0)
                Loc.Box("Champs introuvables dans le PDF : " + string.Join(", ", manquants),
                    "PDF", MessageBoxButtons.OK, MessageBoxIcon.None);
            return true;
        }
        catch (Exception ex)
        {
            Loc.Box(ex.Message, "Génération du PDF impossible", MessageBoxButtons.OK, MessageBoxIcon.None);
            return false;
        }
    }

    /// <summary>
    /// Asks where to save, then opens the PDF if generation succeeded; the proposed name joins
    /// code, company and period, with spaces turned into underscores and slashes into dashes, so "G
    /// 50" with period "3/4" gives "G_50_&lt;name&gt;_3-4.pdf".
    /// </summary>
    public async void GenererPdfInteractif(Declaration d)
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"{d.Code.Replace(' ', '_')}_{NomSociete(d)}_{d.Periode.Replace('/', '-')}.pdf"
        };
        // A cancelled dialog stops before any licence check or file work.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (await GenererPdfAsync(d, dlg.FileName)) Ouvrir(dlg.FileName);
    }

    /// <summary>
    /// Writes a preview into the temporary folder and opens it.
    /// </summary>
    public async void ApercuPdf(Declaration d)
    {
        // The name depends only on the form code, so each new preview of the same form overwrites
        // the previous file.
        var chemin = Path.Combine(Path.GetTempPath(), "apercu_" + d.Code.Replace(' ', '_') + ".pdf");
        if (await GenererPdfAsync(d, chemin)) Ouvrir(chemin);
    }

    // Utilitaire d'élément de menu.
    internal static ToolStripMenuItem Item(string texte, Action action, Keys raccourci = Keys.None)
    {
        // Builds a menu item, adding a shortcut only when one is given.
        var it = new ToolStripMenuItem(texte);
        if (raccourci != Keys.None) it.ShortcutKeys = raccourci;
        // Errors thrown by the action while it runs are shown in a warning box instead of reaching
        // the message loop.
        it.Click += (s, e) =>
        {
            try { action(); }
            catch (Exception ex) { Loc.Box(ex.Message, "DigiFiscal", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        return it;
    }
}
