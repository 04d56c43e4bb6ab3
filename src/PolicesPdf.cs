using PdfSharp.Fonts;

namespace DeclarationDGI;

/// <summary>
/// Police « Arial » des PDF (normal et gras) : celle de Windows si elle existe, sinon DejaVu Sans,
/// qui porte aussi les formes arabes de présentation.
/// </summary>
public sealed class PolicesPdf : IFontResolver
{
    private static readonly string DossierWindows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "Arial-Bold" : "Arial");

    public byte[] GetFont(string faceName)
    {
        bool gras = faceName == "Arial-Bold";
        string windows = Path.Combine(DossierWindows, gras ? "arialbd.ttf" : "arial.ttf");
        return File.ReadAllBytes(DossierWindows != "" && File.Exists(windows) ? windows
            : "/usr/share/fonts/truetype/dejavu/" + (gras ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf"));
    }
}
