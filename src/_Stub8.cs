// TEMPORARY STUB (issue 8)
namespace DeclarationDGI;
public class LoginForm : FormBase { public LoginForm(DonneesApp data) { } public Utilisateur Connecte { get; private set; } = null!; }
public class PremierLancementForm : FormBase { public Utilisateur? Resultat { get; private set; } }
public class MotDePasseForm : FormBase { public MotDePasseForm(Utilisateur u, bool soi) { } }
public class ConfirmerMotDePasseForm : FormBase { public ConfirmerMotDePasseForm(Utilisateur u, string titre, string message) { } }
