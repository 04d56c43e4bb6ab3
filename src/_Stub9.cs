// TEMPORARY STUB (issue 9)
namespace DeclarationDGI;
public static class LicenceUi
{
    public const string MessageEssaiTermine = "x", MessageSocieteVerrouillee = "y";
    public static void Ouvrir(IWin32Window owner) { }
    public static void Refuser(IWin32Window owner, string message) { }
}
public static class LicenceEnLigne { public static Task PingAsync() => Task.CompletedTask; }
