using System;
using System.Windows.Forms;

namespace DeclarationDGI
{
    /// <summary>
    /// Fenêtre de base qui active le mode droite-à-gauche quand la langue est
    /// l'arabe, puis traduit ses contrôles via <see cref="Loc"/>.
    /// </summary>
    public class FormBase : Form
    {
        public FormBase()
        {
            if (!Loc.Ar) return;
            // En arabe : disposition droite-à-gauche (Form gère la RTL nativement).
            RightToLeft = RightToLeft.Yes;
            // Mirroring only takes effect together with RightToLeft.Yes.
            RightToLeftLayout = Loc.MiroirFenetre;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after base.OnLoad raises Load, so controls added by Load handlers are
            // translated too.
            Loc.Appliquer(this);
        }
    }
}
