using System.IO;
using PdfSharp.Fonts;

namespace OBSAFEN
{
    /// <summary>
    /// Under Mono, PDFsharp cannot read font bytes through Windows' GDI, so the regular and bold
    /// faces come from the Liberation Sans files, which are metric-compatible with Arial.
    /// </summary>
    public class LiberationFontResolver : IFontResolver
    {
        const string Folder = "/usr/share/fonts/truetype/liberation";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo(isBold ? "LiberationSans-Bold" : "LiberationSans-Regular");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
        }
    }
}
