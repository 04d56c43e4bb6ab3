/*
 * Shows a help window with a searchable table of contents on the left and the selected help
 * section, formatted as rich text, on the right. The help content is a fixed array of titled
 * sections held in a static field. Typing in the search box rebuilds the table of contents through
 * Filtrer, which keeps a list mapping each visible entry back to its section in that array.
 * Selecting an entry makes Afficher rebuild the text pane by calling Ecrire once per line, and
 * Ecrire picks the font, colour and indentation from the paragraph's leading marker. The
 * constructor can open directly on a named section by passing its title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static DeclarationDGI.Theme;

namespace DeclarationDGI
{
    /// <summary>
    /// Help window that can be opened on any section by title. It keeps no state beyond its
    /// controls and the index map of the sections currently listed.
    /// </summary>
    public class GuideForm : Form
    {
        // (titre, paragraphes). Un paragraphe commençant par "# " = sous-titre, par "• " = puce.
        private static readonly (string Titre, string[] Paras)[] Sections =
        {
            ("Bienvenue", new[]
            {
                "DigiFiscal prépare vos déclarations fiscales DGI (Algérie) pour plusieurs sociétés, selon le régime : Réel, Réel simplifié, Forfaitaire (IFU) ou Auto-entrepreneur (IFU).",
                "C'est une aide à la préparation : elle ne remplace pas la télédéclaration (Jibayatic). Vérifiez toujours les montants et les dates avec la loi de finances en vigueur.",
                "# Se repérer",
                "• Menu du haut : Fichier, Navigation, Outils, Aide (raccourcis clavier indiqués à côté de chaque entrée).",
                "• Menu de gauche : Vue générale, Mes sociétés, Déclarations, Paiements, Échéances, Documents, Simulateurs, Paramètres.",
                "• Cloche (en haut à droite) : notifications — échéances en retard ou proches, paiements à effectuer, brouillons, sauvegarde ancienne.",
                "• Icône utilisateur (en haut à droite) : protéger l'application par mot de passe (facultatif), changer mon mot de passe, gérer les utilisateurs, se déconnecter.",
                "• Vue générale : nombre de sociétés, déclarations à préparer / déposées, échéances proches ou en retard."
            }),
            ("Démarrer en 5 minutes", new[]
            {
                "# 1. Créer la société",
                "Mes sociétés → Ajouter une société. Renseignez le nom, le NIF, le régime fiscal et l'en-tête des formulaires (DIW, structure, recette des impôts, commune).",
                "# 2. Créer la déclaration",
                "Fichier → Nouvelle déclaration (Ctrl+D) ou Déclarations → Nouvelle déclaration. Choisissez la société, le type (G12, G12 bis, G50…) et la période.",
                "# 3. Saisir et vérifier",
                "Saisissez les chiffres d'affaires ou les montants, puis contrôlez le récapitulatif à l'étape 3.",
                "# 4. Générer le PDF",
                "À l'étape 4, choisissez le statut puis « Générer le PDF rempli… ». Imprimez-le ou joignez-le à votre dossier, puis marquez la déclaration « Déposée » une fois déposée."
            }),
            ("Notifications", new[]
            {
                "La cloche en haut à droite affiche une pastille rouge avec le nombre d'alertes (échéances en retard ou proches, paiements à effectuer).",
                "Cliquez sur la cloche pour ouvrir la liste ; cliquez sur une notification pour aller directement à la page concernée.",
                "# Ce qui est signalé",
                "• Rouge — échéance dépassée (G50, G12, G12 bis) pour une société, avec le nombre de jours de retard.",
                "• Orange — échéance dans les 15 prochains jours ; paiements à effectuer sur les déclarations déposées.",
                "• Bleu (information, non comptée dans la pastille) — déclarations en brouillon ; aucune sauvegarde depuis plus de 7 jours.",
                "La liste se met à jour à chaque enregistrement et toutes les 5 minutes. Les dates d'échéance sont indicatives : vérifiez les prorogations officielles."
            }),
            ("Protection par mot de passe et droits", new[]
            {
                "La protection par mot de passe est FACULTATIVE : par défaut, DigiFiscal s'ouvre directement, sans identifiant, avec tous les droits (mode local).",
                "# Activer la protection",
                "Cliquez sur l'icône utilisateur (en haut à droite) → « Protéger l'application par mot de passe… ». Créez le compte administrateur (nom, identifiant, mot de passe). L'application se relance sur l'écran de connexion, qui sera demandé à chaque lancement.",
                "# Désactiver la protection",
                "Icône utilisateur → « Désactiver la protection par mot de passe… » (réservé à l'administrateur, qui confirme son mot de passe). L'application s'ouvre de nouveau directement. Les comptes sont conservés : si vous réactivez la protection, ils sont retrouvés.",
                "# Connexion (protection activée)",
                "Chaque échec ralentit l'essai suivant ; après 8 échecs, l'application se ferme. L'icône utilisateur permet de changer son mot de passe, de gérer les utilisateurs (administrateur) et de se déconnecter.",
                "# Les trois rôles (protection activée)",
                "• Administrateur : tout, y compris les utilisateurs, les Paramètres (taux, minimums, plafond), la restauration des sauvegardes, la suppression d'une société et la désactivation de la protection.",
                "• Comptable : ajout et modification des sociétés, déclarations (y compris suppression), statuts Déposée / Payée, paiements, sauvegarde manuelle.",
                "• Opérateur (saisie) : crée et modifie les déclarations en brouillon, génère les PDF. Il ne peut ni déposer ou marquer payée, ni supprimer, ni modifier les sociétés.",
                "# Gérer les utilisateurs (administrateur)",
                "Icône utilisateur → Utilisateurs et droits : Ajouter, Modifier (nom, rôle, compte actif), Mot de passe… (nouveau mot de passe), Supprimer. Il reste toujours au moins un administrateur actif ; vous ne pouvez ni supprimer ni désactiver votre propre compte.",
                "# Mots de passe",
                "8 caractères minimum, avec lettres et chiffres. Ils sont stockés sous forme chiffrée (hachage) et ne peuvent pas être relus : on ne peut que définir un nouveau mot de passe.",
                "Créez un deuxième compte administrateur de secours : si le seul administrateur perd son mot de passe, aucun accès aux fonctions d'administration n'est possible.",
                "Restaurer une sauvegarde rétablit aussi les comptes et l'état de la protection tels qu'ils étaient à la date de la sauvegarde."
            }),
            ("Mes sociétés", new[]
            {
                "Chaque société est un dossier fiscal avec son régime (badge RÉEL, RÉEL SIMPLIFIÉ ou IFU).",
                "• Ouvrir le dossier : affiche uniquement les déclarations de cette société.",
                "• Modifier : identité, NIF, NIS, NIN, numéro d'article, code activité, activité, adresses, exonération, régime et en-tête des formulaires.",
                "• Employeur : pour une société à l'IFU, cochez « L'entreprise emploie des salariés » : la G50 ter trimestrielle est alors proposée, ses échéances sont suivies et l'IRG du volet salaires de la G12 bis est repris automatiquement.",
                "• Ajouter une société : bouton de la page ou Fichier → Ajouter une société (Ctrl+N).",
                "# Attention",
                "Supprimer une société supprime aussi toutes ses déclarations. Faites une sauvegarde avant (Fichier → Sauvegarder maintenant).",
                "Le régime détermine les formulaires proposés : G50 pour le réel, G50 mensuel ou trimestriel selon le régime, G12 et G12 bis pour l'IFU, plus la G50 ter pour un employeur à l'IFU."
            }),
            ("Déclarations", new[]
            {
                "La liste montre toutes les déclarations (filtrables par société) avec la période, le total et le statut.",
                "Elles sont groupées par EXERCICE FISCAL (l'année de la période : G50 03/2026 et G12 2026 → exercice 2026 ; G12 bis 2025 → exercice 2025), du plus récent au plus ancien. Chaque en-tête affiche le nombre de déclarations et le total de l'exercice ; cliquez dessus pour replier ou déplier. La liste déroulante « Exercice » filtre une seule année.",
                "• Modifier : rouvre l'assistant sur la déclaration sélectionnée.",
                "• Générer le PDF : produit le formulaire officiel rempli.",
                "• Marquer déposée : passe le statut à « Déposée ».",
                "• Supprimer : retire la déclaration.",
                "# Statuts",
                "Brouillon (en préparation, enregistré automatiquement), Déposée, Payée."
            }),
            ("L'assistant en 4 étapes", new[]
            {
                "• Étape 1 — Période : société, type de déclaration, année, mois ou trimestre selon le formulaire.",
                "• Étape 2 — Saisie : tableau des montants ; les cases grisées sont calculées automatiquement.",
                "• Étape 3 — Vérification : récapitulatif, avertissements (plafond, crédit de TVA, minimum d'imposition) et aperçu.",
                "• Étape 4 — Finalisation : statut, paiement fractionné (G12) et génération du PDF.",
                "Le brouillon est enregistré à chaque étape : vous pouvez fermer la fenêtre et reprendre plus tard depuis la liste des déclarations."
            }),
            ("G12 et G12 bis (IFU)", new[]
            {
                "La G12 est la déclaration prévisionnelle du chiffre d'affaires (IFU) ; la G12 bis déclare le chiffre d'affaires réellement réalisé.",
                "# Saisie",
                "Saisissez le CA dans la ligne qui correspond à l'activité : production et vente de biens, autres activités (services…) ou auto-entrepreneur. L'IFU de chaque ligne est calculé avec le taux des Paramètres.",
                "# Minimum d'imposition",
                "L'IFU ne peut pas être inférieur au minimum d'imposition (30 000 DA ; 10 000 DA si la société est au régime Auto-entrepreneur ou si toute l'activité est auto-entrepreneur, valeurs modifiables dans Paramètres).",
                "Si l'IFU calculé est plus bas, une ligne verrouillée « Complément : minimum d'imposition » complète la grille : le total ne descend jamais sous le minimum, même avec un CA à zéro.",
                "# Paiement fractionné (G12)",
                "À l'étape 4, cochez « Paiement fractionné » : 50 % de l'IFU au dépôt de la G12, 25 % du 1er au 15 septembre, 25 % du 1er au 15 décembre (art. 365 CIDTA).",
                "Exemple : 30 000 DA → 15 000 DA au dépôt, 7 500 DA en septembre, 7 500 DA en décembre. Le fractionnement est perdu si la G12 est déposée hors délai. Vérifiez ces règles et les prorogations auprès de votre recette des impôts.",
                "# Plafond",
                "Le plafond légal est de 8 000 000 DA de CA (5 000 000 DA pour l'auto-entrepreneur). En cas de dépassement, l'IFU reste applicable l'année du dépassement et la suivante, puis le contribuable passe au réel : un avertissement le signale.",
                "# Nouveau contribuable",
                "Cochez « Nouveau contribuable » dans la fiche société : la G12 n'est pas due (art. 3 bis CPF), seule la G12 bis est à déposer avant le 20 janvier de l'année suivant le début d'activité.",
                "# G12 bis (déclaration définitive)",
                "Créez la G12 bis de l'exercice (avant le 20 janvier de l'année suivante) : le CA prévisionnel est repris automatiquement de la G12 de la même société et du même exercice. Le bouton « Reprendre le CA de la G12 » refait cette reprise.",
                "Saisissez le CA réalisé de chaque activité : l'IFU complémentaire = (CA réalisé − CA prévisionnel) × taux, ligne par ligne, sans jamais être négatif. Seul ce complément est à payer.",
                "Sans G12 (nouveau contribuable), le CA prévisionnel reste à zéro : l'IFU est dû en totalité, avec le minimum d'imposition.",
                "Le volet II du formulaire (nombre de salariés, salaires bruts, charges sociales, IRG acquitté de l'année N) occupe les quatre dernières lignes de la grille.",
                "Pour une société employeur, l'IRG acquitté est repris automatiquement : somme des IRG des G50 ter de l'exercice (nombre de salariés, salaires bruts et charges sociales restent à saisir). Le bouton « Reprendre l'IRG des G50 ter » refait cette reprise ; l'étape 3 signale les G50 ter manquantes et tout écart d'IRG."
            }),
            ("G50 ter (IRG/salaires, IFU)", new[]
            {
                "La G50 ter est l'avis de versement de l'IRG retenu sur les salaires par un employeur soumis à l'IFU. Une déclaration = un trimestre, à déposer au plus tard le 20 avril, le 20 juillet, le 20 octobre et le 20 janvier de l'année suivante.",
                "Elle n'est proposée que si la société est marquée « employeur » (Mes sociétés → Modifier).",
                "# Saisie (par trimestre, comme le formulaire)",
                "• Montant des salaires et rémunérations imposables.",
                "• Montant IRG/Salaires versé : c'est le montant à verser.",
                "# PDF",
                "Le PDF G50 ter est rempli : en-tête (français et arabe), année, NIF, numéro d'article et code activité dans leurs cases, nom, activité, adresse, et les 4 trimestres (salaires imposables et IRG) à partir des G50 ter de l'exercice. Non rempli : quittance et date (réservées à la recette), date et signature du contribuable."
            }),
            ("G50 (réel et réel simplifié)", new[]
            {
                "La G50 est mensuelle pour le régime du réel et trimestrielle pour le réel simplifié.",
                "Les lignes de TVA déductible ou de crédit sont retranchées de la TVA collectée. Si le résultat est négatif, l'application indique « Crédit de TVA à reporter » et le montant à payer est ramené à zéro pour la TVA.",
                "Le remplissage automatique du PDF n'est pas encore disponible pour la G50 : reportez les montants du récapitulatif sur le formulaire officiel ou sur le portail de télédéclaration."
            }),
            ("Générer le PDF", new[]
            {
                "Le PDF G12 est entièrement rempli : en-tête, année, identification du contribuable, tableau des chiffres d'affaires, IFU dû par ligne et « IFU à payer ».",
                "Le PDF G50 ter est rempli (voir « G50 ter »).",
                "Le PDF G12 bis est rempli sur les pages 1 et 2 : en-tête, année et période, identification (avec téléphone et case « nouveau contribuable »), volet salaires, tableau III (CA réalisé, prévisionnel, complémentaire, IFU complémentaire, total) et « IFU à payer ».",
                "Le texte est écrit directement sur la page : le PDF généré est figé (non modifiable dans les champs).",
                "# Non rempli",
                "G12 : marge bénéficiaire (tableau III), colonne « Exonéré » et page 2 (paiement, y compris l'échéancier fractionné).",
                "G12 bis : marge bénéficiaire (tableau IV), revenu net, date et signature, cadre « paiement intégral » (réservé à la recette), colonnes « Exonéré ».",
                "# Le formulaire utilisé",
                "L'application utilise les G12.pdf, G12_bis.pdf et G50_ter.pdf livrés avec elle. Si une copie téléchargée n'a pas les champs attendus, elle est remplacée automatiquement par la version livrée."
            }),
            ("Échéances et Paiements", new[]
            {
                "# Échéances",
                "Calculées selon le régime de chaque société : G50 le 20 du mois suivant, réel simplifié trimestriel, G12 le 30 juin, G12 bis le 20 janvier, G50 ter (employeurs à l'IFU) le 20 avril, juillet, octobre et janvier.",
                "Ces dates sont indicatives : la DGI proroge parfois les délais (par exemple la G12 2026). Confirmez avec le calendrier officiel.",
                "# Paiements",
                "Liste des montants à verser et des règlements effectués. Cliquez sur une ligne pour voir son détail et la pièce jointe, puis choisissez Espèces ou Chèque (avec son numéro) et la date, puis validez."
            }),
            ("Exonérations IFU", new[]
            {
                "Dans Mes sociétés → Modifier, choisissez l'activité exonérée (ANADE, CNAC, ANGEM, artisanat, autres). Dès qu'une exonération est choisie, la colonne « Dont exonéré » devient saisissable dans la G12 et la G12 bis.",
                "• Saisissez, pour chaque ligne, la part du CA qui est exonérée : l'IFU est calculé sur la part imposable.",
                "• La G12 et la G12 bis cochent la case d'exonération et remplissent les colonnes global / imposable / exonéré.",
                "• L'exonération ne dispense pas des déclarations : G12 (sans paiement des droits), G12 bis, et G50 ter pour un employeur."
            }),
            ("Mises à jour", new[]
            {
                "L'icône « Mises à jour » est dans le panneau de gauche, au-dessus du logo. Elle indique la version installée ; elle devient verte quand une nouvelle version est disponible.",
                "• Cliquez dessus pour voir les nouveautés, puis « Oui » : l'application enregistre, fait une sauvegarde, télécharge la mise à jour, contrôle son intégrité (SHA-256), s'installe et redémarre.",
                "• Aide → Rechercher les mises à jour… lance la recherche à la demande.",
                "• La recherche se fait au démarrage puis toutes les 6 heures. Vos données ne sont pas modifiées par la mise à jour."
            }),
            ("Documents", new[]
            {
                "Formulaires officiels de la DGI au format PDF.",
                "• Ouvrir le formulaire : ouvre le PDF sélectionné.",
                "• Récolter les PDF : télécharge les formulaires depuis le serveur configuré dans Paramètres.",
                "• Page officielle DGI : ouvre la page de téléchargement des formulaires.",
                "• Dossier local : ouvre le dossier où sont rangés les PDF sur votre ordinateur."
            }),
            ("Simulateurs", new[]
            {
                "Estimations rapides de l'IFU et de la TVA, non contractuelles. Elles utilisent les taux et minimums des Paramètres.",
                "Elles ne créent aucune déclaration : pour déclarer, passez par l'assistant."
            }),
            ("Paramètres et règles fiscales", new[]
            {
                "Taux IFU (production, autres activités, auto-entrepreneur), minimums d'imposition, plafond de CA, taille du texte du PDF et adresse du serveur des formulaires.",
                "# Règles figées par déclaration",
                "Chaque déclaration conserve les règles en vigueur à sa création. Si vous modifiez un taux ou un minimum, seules les NOUVELLES déclarations l'utilisent : une déclaration de 2026 n'est pas recalculée quand vous changez les règles pour 2027.",
                "Quand la loi de finances change, mettez à jour les Paramètres avant de créer les nouvelles déclarations."
            }),
            ("Sauvegardes et sécurité", new[]
            {
                "Vos données sont dans une base SQLite chiffrée (dossier %APPDATA%\\DeclarationDGI). La clé de chiffrement est protégée par votre session Windows.",
                "# Sauvegardes",
                "• Automatique : une par jour, avant la première modification, 30 conservées.",
                "• Manuelle : Fichier → Sauvegarder maintenant, ou Paramètres → Sauvegarder maintenant.",
                "• Restaurer (administrateur) : Paramètres → choisir une sauvegarde → Restaurer. L'état actuel est sauvegardé avant restauration, puis l'application redémarre.",
                "# Important",
                "Ne supprimez pas le fichier cle.bin : sans lui, la base et les sauvegardes ne peuvent plus être ouvertes. Les données sont liées à votre session Windows : pour changer de poste, contactez l'assistance ZENTATIX."
            }),
            ("Licence et éditions", new[]
            {
                "# Période d'essai",
                "À la première utilisation, DigiFiscal démarre un essai de 7 jours avec toutes les fonctions de l'édition Pro. Le nombre de jours restants s'affiche au-dessus du logo (menu de gauche) ; un clic ouvre la fenêtre Licence (Aide → Licence…).",
                "Pendant l'essai, les PDF générés portent un filigrane diagonal « VERSION D'ESSAI » sur chaque page ; il disparaît dès l'activation d'une licence (Basic ou Pro) pour les PDF générés ensuite.",
                "# Éditions",
                "• Basic : une seule société, régimes IFU (forfaitaire) et auto-entrepreneur.",
                "• Pro : sociétés illimitées et tous les régimes (réel, réel simplifié, IFU, auto-entrepreneur).",
                "En Basic, si votre dossier contient plusieurs sociétés (créées pendant l'essai), seule la plus ancienne société IFU / auto-entrepreneur reste utilisable pour de nouvelles déclarations et des PDF ; les autres restent consultables.",
                "# Activer une licence",
                "• Activer en ligne : saisissez le titulaire (nom ou société) puis cliquez sur « Activer en ligne » ; la licence préparée par ZENTATIX est appliquée automatiquement.",
                "• Par clé : communiquez l'identifiant du poste (bouton Copier) à ZENTATIX, puis collez la clé reçue et cliquez sur « Activer ».",
                "• Prolonger l'essai : un code de prolongation (+7 jours, 3 fois au maximum) se saisit dans le même champ que la clé.",
                "# Essai terminé sans licence",
                "L'application reste en consultation seule : vos données, les sauvegardes et les exports restent accessibles ; la création de sociétés, de déclarations et de PDF nécessite une licence.",
                "# Informations transmises",
                "Seuls l'identifiant du poste (haché), le titulaire saisi, l'état de la licence, la version de l'application et de Windows sont envoyés à ZENTATIX. Aucune donnée de société ni de déclaration n'est transmise."
            }),
            ("Dépannage", new[]
            {
                "# « Champs introuvables dans le PDF »",
                "Le formulaire utilisé n'a pas les champs attendus. Relancez la génération : l'application remplace automatiquement la copie locale par le G12.pdf livré. Sinon, supprimez le dossier Formulaires de %APPDATA%\\DeclarationDGI.",
                "# Le régime de la société ne change pas",
                "Ouvrez Mes sociétés → Modifier, choisissez le régime puis Enregistrer. Les déclarations existantes gardent leur régime d'origine.",
                "# Message « base de données illisible »",
                "La base a été mise de côté sans être écrasée. Restaurez une sauvegarde depuis Paramètres.",
                "# Une date d'échéance semble fausse",
                "Les échéances sont indicatives ; consultez le calendrier officiel de la DGI (Aide → Page officielle DGI).",
                "# Assistance",
                "ZENTATIX — zentatix.example"
            }),
            ("Raccourcis clavier", new[]
            {
                "• Ctrl+N — Ajouter une société",
                "• Ctrl+D — Nouvelle déclaration",
                "• Ctrl+1 à Ctrl+8 — Vue générale, Mes sociétés, Déclarations, Paiements, Échéances, Documents, Simulateurs, Paramètres",
                "• Ctrl+S — Enregistrer",
                "• Icône utilisateur (en haut à droite) — protection par mot de passe, utilisateurs, déconnexion",
                "• F1 — Ouvrir ce guide"
            })
        };

        /// <summary>
        /// Table of contents; row i of this list shows the section at index _visibles[i] of
        /// Sections.
        /// </summary>
        private readonly ListBox toc;
        /// <summary>
        /// Read-only pane that Afficher clears and refills each time the selection changes.
        /// </summary>
        private readonly RichTextBox txt;
        /// <summary>
        /// Search box; its trimmed text is the filter applied by Filtrer on every keystroke.
        /// </summary>
        private readonly TextBox recherche;
        /// <summary>
        /// Maps each row of toc to an index in Sections. It must have the same length and order as
        /// toc.Items, because Afficher reads it by toc.SelectedIndex. Filtrer rebuilds both
        /// together.
        /// </summary>
        private List<int> _visibles = new List<int>();

        /// <summary>section : titre de la section à afficher d'emblée (bouton contextuel), null pour la première.</summary>
        public GuideForm(string section = null)
        {
            // The constructor's section argument is only used by the first Filtrer call at the
            // end. Later calls from the search box pass null, so any search change jumps back to
            // the first matching section.
            Text = "Guide utilisateur — DigiFiscal";
            Size = new Size(1040, 700);
            MinimumSize = new Size(760, 480);
            // CenterParent places the window over its owner when it is shown with one.
            StartPosition = FormStartPosition.CenterParent;
            Font = F(9.5f);
            BackColor = Color.White;

            // The fixed-width left column holds the table of contents and the search box.
            var side = new Panel { Dock = DockStyle.Left, Width = 270, BackColor = Sidebar, Padding = new Padding(10) };
            // IntegralHeight is off so the list fills the panel's full height instead of shrinking
            // to a whole number of rows.
            toc = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = F(10.5f),
                IntegralHeight = false,
                BackColor = Sidebar
            };
            // Docked controls are laid out starting from the one added last. The search box is
            // therefore placed at the very bottom, then the 8-pixel spacer above it, and the list,
            // added first, fills whatever height is left. Changing the add order would change
            // which control claims space first.
            side.Controls.Add(toc);
            // Spacer that keeps a small gap between the list and the search box.
            side.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 8, BackColor = Sidebar });
            // Created inline so the readonly field is assigned inside the constructor. It must
            // exist before Filtrer runs, because Filtrer reads its Text.
            side.Controls.Add(recherche = new TextBox
            {
                Dock = DockStyle.Bottom,
                Font = F(10.5f),
                PlaceholderText = "Rechercher dans le guide…"
            });

            // DetectUrls is off, so nothing in the guide text is turned into a clickable link.
            txt = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = F(10.5f),
                DetectUrls = false
            };
            // The padded panel puts a margin around the text, which a borderless RichTextBox does
            // not have on its own.
            var fond = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 16), BackColor = Color.White };
            fond.Controls.Add(txt);

            // The Fill panel is added before the Left panel. Docking then gives the sidebar its
            // 270 pixels first, and the text area takes the rest of the window.
            Controls.Add(fond);
            Controls.Add(side);

            // Every selection change, including the one Filtrer makes when it sets SelectedIndex,
            // redraws the text pane.
            toc.SelectedIndexChanged += (s, e) => Afficher();
            // Passing null means a search never targets a specific section: the first match is
            // selected.
            recherche.TextChanged += (s, e) => Filtrer(null);

            // KeyPreview lets the form see keys before the focused control does, so Escape closes
            // the window even while the list or the search box has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // Runs after both handlers are attached, so setting the initial selection already
            // fires Afficher and the pane is not empty on opening.
            Filtrer(section);
            // The title and the search placeholder follow the language; the sections have no pairs.
            Loc.Appliquer(this);
        }

        /// <summary>
        /// Rebuilds _visibles and the table of contents for the current search text, then selects a
        /// row, which shows that section. An empty or whitespace-only query keeps all sections.
        /// With no match, the pane gets a message and no row is selected. If section is given, the
        /// row with that exact title is selected; otherwise, or if that title is filtered out or
        /// not found, the first row is selected.
        /// </summary>
        private void Filtrer(string section)
        {
            // Trimming makes a query of only spaces count as empty, so it lists every section
            // instead of matching the spaces inside paragraphs.
            string q = recherche.Text.Trim();
            // A section is kept when its title or any of its paragraphs contains the query,
            // ignoring case under the current culture. For example, searching "cle.bin" leaves a
            // single index: the section on backups and security, the only one whose text contains
            // that string. The indices stay in ascending order, so filtered results keep the
            // array's order.
            _visibles = Enumerable.Range(0, Sections.Length)
                .Where(i => q == "" ||
                    Sections[i].Titre.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                    Sections[i].Paras.Any(p => p.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
            // The list and _visibles are rebuilt together so row positions keep matching the
            // indices Afficher reads. Clearing the items drops the current selection.
            toc.Items.Clear();
            // The two leading spaces are only visual padding in the list. Matching and lookups use
            // Sections and _visibles, never the item text.
            foreach (int i in _visibles) toc.Items.Add("  " + Sections[i].Titre);

            // With nothing listed, the pane is cleared and shows only the message. The early
            // return skips the selection step, since there is no row to select.
            if (toc.Items.Count == 0) { txt.Clear(); txt.Text = Loc.T("Aucun résultat."); return; }
            // FindIndex returns -1 when the title is missing from the filtered list; the next line
            // turns that into 0. For example, when opened with "Raccourcis clavier" and an empty
            // search, all 21 sections are listed and k is 20, the last row; a misspelt title falls
            // back to row 0.
            int k = section == null ? 0 : _visibles.FindIndex(i => Sections[i].Titre == section);
            // Assigning the index raises SelectedIndexChanged, and that event, not this method,
            // fills the text pane through Afficher.
            toc.SelectedIndex = k < 0 ? 0 : k;
        }

        /// <summary>
        /// Appends one line of text to the pane with the given formatting, optionally followed by a
        /// blank line used as vertical spacing. Afficher calls it once per title and paragraph, in
        /// order.
        /// </summary>
        private void Ecrire(string texte, float taille, FontStyle style, Color couleur, int indent = 0, int espaceApres = 6)
        {
            // Moving the caret to the end with an empty selection makes the Selection* settings
            // below apply to the text appended next, not to text already in the pane.
            txt.SelectionStart = txt.TextLength;
            txt.SelectionLength = 0;
            txt.SelectionFont = F(taille, style);
            txt.SelectionColor = couleur;
            // indent is in pixels; 0 means no indent.
            txt.SelectionIndent = indent;
            // The hanging indent is relative to the first line. A bullet's wrapped lines are
            // therefore pushed 14 pixels further than its first line, which lines them up after
            // the bullet sign rather than under it.
            txt.SelectionHangingIndent = indent > 0 ? 14 : 0;
            txt.AppendText(texte + Environment.NewLine);
            // The spacing is an extra empty line whose font size is espaceApres. A larger value
            // gives a taller gap, and 0 adds no line at all. The default of 6 applies to plain
            // paragraphs.
            if (espaceApres > 0)
            {
                // The caret is moved to the end again because the previous append left it before
                // the newly added text's formatting point. Only the font changes here, so the
                // blank line keeps the colour and indent just set.
                txt.SelectionStart = txt.TextLength;
                txt.SelectionFont = F(espaceApres);
                txt.AppendText(Environment.NewLine);
            }
        }

        /// <summary>
        /// Rebuilds the text pane for the selected table-of-contents row. The row is turned into a
        /// Sections index through _visibles, then the title and each paragraph are written with
        /// formatting chosen from the paragraph's prefix.
        /// </summary>
        private void Afficher()
        {
            // The guard covers the moments when the list has no selection or is being rebuilt,
            // such as while Filtrer clears and refills it. In those cases the pane is left as it
            // is.
            if (toc.SelectedIndex < 0 || toc.SelectedIndex >= _visibles.Count) return;
            var sec = Sections[_visibles[toc.SelectedIndex]];
            txt.Clear();
            // The title is the largest text in the pane, with an 8-point gap before the first
            // paragraph.
            Ecrire(sec.Titre, 17, FontStyle.Bold, Navy, espaceApres: 8);

            foreach (var p in sec.Paras)
            {
                // The two-character marker is removed with Substring(2) before writing.
                // Subheadings get a small 2-point gap so they sit close to the text they
                // introduce. Bullets are rewritten with two spaces after the sign, indented 14
                // pixels with a 4-point gap. Any other paragraph is written as plain text with the
                // default 6-point gap.
                if (p.StartsWith("# "))
                    Ecrire(p.Substring(2), 11.5f, FontStyle.Bold, Blue, espaceApres: 2);
                else if (p.StartsWith("• "))
                    Ecrire("•  " + p.Substring(2), 10.5f, FontStyle.Regular, Theme.Text, indent: 14, espaceApres: 4);
                else
                    Ecrire(p, 10.5f, FontStyle.Regular, Theme.Text);
            }
            // Writing leaves the caret at the end of the text, which would keep long sections
            // scrolled to the bottom. Putting it back at position 0 and scrolling to it shows each
            // section from its title.
            txt.SelectionStart = 0;
            txt.ScrollToCaret();
        }
    }
}
