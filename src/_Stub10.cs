// TEMPORARY STUB (issue 10)
namespace DeclarationDGI;
public static class Arabe { public static string Visuel(string s) => s; }
