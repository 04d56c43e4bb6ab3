// TEMPORARY STUB (issue 6) — replaced by the real DeclarationWizard
namespace DeclarationDGI;
public class DeclarationWizard : FormBase { public DeclarationWizard(MainForm app, Declaration? existante, Echeance? prefill) { } public Declaration? Resultat { get; } }
