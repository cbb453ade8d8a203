// Stand-in for DevExpress.XtraPrinting and the PDF export of RichEditDocumentServer (DevExpress is not served). It is
// not a renderer: with the PdfSharpCore package it writes the document's shown text in reading order (paragraphs, table
// rows a line each, the first section's footer at the foot of each page) in DejaVu Sans with the document's font sizes
// and bold, and puts the title, subject, author and producer into the PDF's information. It does not encrypt.
using System.IO;
using System.Linq;
using DevExpress.XtraRichEdit.API.Native;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace DevExpress.XtraPrinting
{
    public enum PdfEncryptionLevel { None, AES128 }

    public enum PdfJpegImageQuality { Medium, Highest }

    /// <summary>The PDF's document information</summary>
    public class PdfDocumentOptions
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
        public string Producer { get; set; }
    }

    /// <summary>The PDF's security; the stand-in keeps the level and does not encrypt</summary>
    public class PdfPasswordSecurityOptions
    {
        public PdfEncryptionLevel EncryptionLevel { get; set; }
    }

    /// <summary>How a document is exported to PDF</summary>
    public class PdfExportOptions
    {
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
        public PdfPasswordSecurityOptions PasswordSecurityOptions { get; } = new PdfPasswordSecurityOptions();
        public bool Compressed { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; }
    }

    static class PdfWriter
    {
        const string FontName = "DejaVu Sans";
        const double Margin = 56;

        internal static void Write(Document document, Stream stream, PdfExportOptions options)
        {
            var Pdf = new PdfDocument();
            Pdf.Info.Title = options.DocumentOptions.Title;
            Pdf.Info.Subject = options.DocumentOptions.Subject;
            Pdf.Info.Author = options.DocumentOptions.Author;
            Pdf.Info.Elements.SetString("/Producer", options.DocumentOptions.Producer);
            Pdf.Options.CompressContentStreams = options.Compressed;

            var Unicode = new XPdfFontOptions(PdfFontEncoding.Unicode);
            string Footer = string.Join(" ", document.Sections.FirstOrDefault()?.Footer?.Paragraphs().Select(p => p.Text) ?? new string[0]).Trim();
            XGraphics Graphics = null;
            PdfPage Page = null;
            double Y = 0;

            foreach(var (Text, Size, Bold) in document.Paragraphs())
            {
                var Font = new XFont(FontName, Size ?? 11, Bold ? XFontStyle.Bold : XFontStyle.Regular, Unicode);
                double Height = Font.GetHeight();
                string Line = "";
                foreach(string Word in (Text.Length == 0 ? " " : Text).Split(' '))
                {
                    string Longer = Line.Length == 0 ? Word : Line + " " + Word;
                    bool Full = Graphics != null && Line.Length > 0 && Graphics.MeasureString(Longer, Font).Width > Page.Width - 2 * Margin;
                    if(Full)
                        Draw(Line);
                    Line = Full ? Word : Longer;
                }
                Draw(Line);

                void Draw(string s)
                {
                    if(Graphics == null || Y + Height > Page.Height - 2 * Margin)
                    {
                        Graphics?.Dispose();
                        Page = Pdf.AddPage();
                        Graphics = XGraphics.FromPdfPage(Page);
                        Graphics.DrawString(Footer, new XFont(FontName, 8, XFontStyle.Regular, Unicode), XBrushes.Black, Margin, Page.Height - Margin, XStringFormats.TopLeft);
                        Y = Margin;
                    }
                    Graphics.DrawString(s, Font, XBrushes.Black, Margin, Y, XStringFormats.TopLeft);
                    Y += Height;
                }
            }
            Graphics?.Dispose();
            Pdf.Save(stream, false);
        }
    }
}
