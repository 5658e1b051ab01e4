using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Server.Core.Export;

public static partial class HtmlToWordHelper
{
    /// <summary>
    /// Gives the body an A4 section (portrait or landscape) with the standard margins, unless it has one, and
    /// returns the text width in twips.
    /// </summary>
    private static int EnsureSectionProperties(MainDocumentPart main, bool landscape)
    {
        var body = main.Document.Body ??= new Body();
        var sect = body.Elements<SectionProperties>().LastOrDefault();
        if (sect is null)
        {
            sect = new SectionProperties(
                landscape
                    ? new PageSize { Width = A4H, Height = A4W, Orient = PageOrientationValues.Landscape }
                    : new PageSize { Width = A4W, Height = A4H },
                new PageMargin { Left = MarginX, Right = MarginX, Top = MarginY, Bottom = MarginY, Header = 720, Footer = 720, Gutter = 0 });
            body.AppendChild(sect);
        }
        return SectionTextWidth(sect);
    }
}
