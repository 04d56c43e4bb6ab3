/*
 * Starts the application by loading translations, the licence and the stored data, then loops
 * between an optional login dialog and the main window. A login is asked for only when protection
 * is on and at least one user is active. A language change reopens the main window with the same
 * session. A logout returns to the login. Any other close ends the program.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace DeclarationDGI
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Loc.Charger();
            Licence.Initialiser();
            DonneesApp donnees = DataStore.Charger();
            bool relanceLangue = false;
            while (true)
            {
                // A language relaunch keeps the logged-in user; every other pass starts with no
                // session.
                if (!relanceLangue) Session.Courant = null;
                if (!relanceLangue && donnees.ProtectionActive && donnees.Utilisateurs.Any(u => u.Actif))
                {
                    using (var login = new LoginForm(donnees))
                    {
                        if (login.ShowDialog() != DialogResult.OK) break;
                        Session.Courant = login.Connecte;
                    }
                    // The login time is saved at once, before the main window opens.
                    Session.Courant.DerniereConnexion = DateTime.Now;
                    DataStore.Enregistrer(donnees);
                }
                relanceLangue = false;
                var fenetre = new MainForm(donnees);
                Application.Run(fenetre);
                // After a restore the program restarts on the restored base (as after a logout).
                if (fenetre.Restauration) donnees = DataStore.Charger();
                if (fenetre.ChangementLangue)
                {
                    relanceLangue = true;
                }
                else
                {
                    Session.Courant = null;
                    // Only a logout loops back to the login; any other close ends the program.
                    if (!fenetre.Deconnexion) break;
                }
            }
        }
    }
}
