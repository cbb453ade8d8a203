/*
 * These tests run RFMapReporting on template.dotx and data.json from the test output folder.
 * Generate opens a template, fills its fields, asserts success and returns a new temp .docx. The
 * tests read that file with the Open XML SDK and check texts, run formatting, table rows,
 * pictures, hyperlinks and the footer. The PDF tests run pdftotext and pdfinfo, which must be on
 * the PATH. Temp and Generate are internal, so RFNSATests can use them too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json.Linq;
using RF_Map2.NET;
using Xunit;

namespace RF_Map2.NET.Tests
{
    /// <summary>
    /// Jobs 1 to 5 through RFMapReporting, on the example's template and data
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Template and data are read from beside the test assembly, so both files must be copied
        /// to the build output.
        /// </summary>
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Template = Path.Combine(Folder, "template.dotx");
        /// <summary>
        /// Data holds "Fields", an array of report fields, and "Info", whose JSON text SaveToPdf
        /// receives.
        /// </summary>
        static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "data.json")));

        internal class ReportField : IRFMapReportField
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public int FieldType { get; set; }
        }

        /// <summary>
        /// A Guid name makes each path unique, and nothing deletes these files.
        /// </summary>
        internal static string Temp(string Extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Extension);

        /// <summary>
        /// A null argument falls back to the shared template or data fields, so a caller can pass a
        /// modified copy of either one.
        /// </summary>
        internal static string Generate(string TemplateFile = null, ReportField[] Fields = null)
        {
            var Reporting = new RFMapReporting();
            Reporting.OpenDocument(TemplateFile ?? Template);
            string Report = Temp(".docx");
            Assert.True(Reporting.GenerateReport(Fields ?? Data["Fields"].ToObject<ReportField[]>(), Report));
            return Report;
        }

        /// <summary>
        /// Joins every Text element below the element with nothing between them, so run boundaries
        /// and hyperlink wrappers vanish from the comparison.
        /// </summary>
        static string Text(OpenXmlElement Element) => string.Concat(Element.Descendants<Text>().Select(t => t.Text));

        /// <summary>
        /// All standard output is read before WaitForExit, so a full pipe cannot stall the child
        /// process.
        /// </summary>
        static string Run(string Program, string Arguments)
        {
            var Process = System.Diagnostics.Process.Start(new ProcessStartInfo(Program, Arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            string Output = Process.StandardOutput.ReadToEnd();
            Process.WaitForExit();
            return Output;
        }

        [Fact]
        public void OpenDocument_LoadsTemplatesAndTakesDotAndDocAsWord97()
        {
            var Reporting = new RFMapReporting();
            Assert.True(Reporting.OpenDocument(Template));
            // A .dot name is taken as the Word 97 Doc format, and loading it throws
            // NotSupportedException.
            NotSupportedException Refused = Assert.Throws<NotSupportedException>(() => Reporting.OpenDocument("old.dot"));
            Assert.Contains("Doc format", Refused.Message);
        }

        [Fact]
        public void GetReportFields_ListsBodyTableAndFooterMergeFieldsInOrder()
        {
            var Reporting = new RFMapReporting();
            Reporting.OpenDocument(Template);
            // The list follows document order and keeps duplicates: PLAN.OBJECT_NAME appears
            // twice, the second time near the end with the footer fields.
            Assert.Equal(new[] { "PLAN.OBJECT_NAME", "CALC.MAXEMEVALUE", "PLAN.PEL", "SITE.RFNSA.SITE_URL", "BOOKMARK.EXISTING.START",
                "BOOKMARK.EXISTING.END", "BOOKMARK.PROPOSED.START", "BOOKMARK.PROPOSED.END", "RTS.LIST.EXISTINGANDPROPOSED", "PLAN.MAP",
                "CALC.COMPLIANCE.START", "CALC.COMPLIANCE.END", "PLAN.OBJECT_NAME", "SITE.SNAPED.SITE_ID" }, Reporting.GetReportFields());
        }

        [Fact]
        public void GetDocumentCustomProperties_GivesNameEqualsValue()
        {
            var Reporting = new RFMapReporting();
            Reporting.OpenDocument(Template);
            // Each property comes as Name=Value in document order, the form the example's Property
            // helper splits.
            Assert.Equal(new[] { "RFMap.ReportVersion=12", "RFMap.ReportID=EME" }, Reporting.GetDocumentCustomProperties());
        }

        [Fact]
        public void GenerateReport_FillsStringDateAndEmptyFieldsAndSavesADocument()
        {
            using(WordprocessingDocument Word = WordprocessingDocument.Open(Generate(), false))
            {
                // The report is saved as a Document even though its source is a .dotx template.
                Assert.Equal(WordprocessingDocumentType.Document, Word.DocumentType);
                Paragraph[] Paragraphs = Word.MainDocumentPart.Document.Body.Elements<Paragraph>().ToArray();
                Assert.Equal("EME report: Hilltop Tower", Text(Paragraphs[0]));
                RunProperties Font = Paragraphs[0].Descendants<Text>().Single(t => t.Text == "Hilltop Tower").Parent.GetFirstChild<RunProperties>();
                // The filled value keeps the merge field's run formatting: Arial, bold, and size
                // 32 in half-points, which is 16 pt.
                Assert.Equal(("Arial", "32", true), (Font.RunFonts.Ascii.Value, Font.FontSize.Val.Value, Font.Bold.Val.Value));
                // The date field becomes today's date as dd/MM/yyyy, and its field code is gone
                // from the paragraph.
                Assert.Equal("Report date: " + DateTime.Now.ToString("dd/MM/yyyy"), Text(Paragraphs[1]));
                Assert.DoesNotContain("CREATEDATE", Paragraphs[1].InnerText);
                Assert.Equal("Report type: EME", Text(Paragraphs[2]));
                Assert.Equal("Maximum EME level: 0.42 % of the public limit", Text(Paragraphs[3]));
                // A field with an empty value leaves only the label before it.
                Assert.Equal("PEL: ", Text(Paragraphs[4]));
            }
        }

        [Fact]
        public void GenerateReport_WritesArrayFieldsAsTableRowsAndGraphicsAsPictures()
        {
            using(WordprocessingDocument Word = WordprocessingDocument.Open(Generate(), false))
            {
                Table[] Tables = Word.MainDocumentPart.Document.Body.Elements<Table>().ToArray();
                TableRow[] Rows = Tables[0].Elements<TableRow>().ToArray();
                // Each row's cells are joined with "|": a header, three data rows, then an empty
                // closing row. "LTE1800 " keeps the trailing space of its value.
                Assert.Equal(new[] { "Radio system|Height (m)", "GSM900|30", "LTE1800 |40", "NR3500|45", "|" },
                             Rows.Select(r => string.Join("|", r.Elements<TableCell>().Select(Text))));

                // The first cell of row 2 carries the row style (red fill, white bold text), while
                // its last cell keeps no shading and plain runs.
                TableCell Styled = Rows[2].Elements<TableCell>().First(), Plain = Rows[2].Elements<TableCell>().Last();
                Assert.Equal("FF0000", Styled.TableCellProperties.Shading.Fill.Value);
                Assert.All(Styled.Descendants<RunProperties>(), r => Assert.Equal(("FFFFFF", true), (r.Color.Val.Value, r.Bold.Val.Value)));
                Assert.Null(Plain.TableCellProperties.Shading);
                Assert.All(Plain.Descendants<RunProperties>(), r => Assert.Equal((null, false), (r.Color, r.Bold.Val.Value)));

                TableRowHeight Closing = Rows[4].Descendants<TableRowHeight>().Single();
                // The closing row gets an exact height of 57 in twentieths of a point.
                Assert.Equal((57u, HeightRuleValues.Exact), (Closing.Val.Value, Closing.HeightType.Value));

                Drawing Map = Tables[1].Descendants<TableCell>().First().Descendants<Drawing>().Single();
                // Picture extents are in EMU at 635 per twip, so 2880 twips, two inches, is
                // 1828800 EMU.
                Assert.Equal(2880 * 635, Map.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().Single().Cx.Value);
            }
        }

        [Fact]
        public void GenerateReport_ActionFieldsReplaceKeepLinkAndStyleTheirContent()
        {
            using(WordprocessingDocument Word = WordprocessingDocument.Open(Generate(), false))
            {
                Body Body = Word.MainDocumentPart.Document.Body;
                string[] Paragraphs = Body.Elements<Paragraph>().Select(Text).ToArray();
                // Paragraphs 6 to 8 follow the bookmark action fields. The replaced text stays and
                // the field names do not.
                Assert.Equal(new[] { "Existing systems: GSM900 and LTE1800.", "Proposed: NR3500.", "The radio systems at the site:" }, Paragraphs.Skip(6).Take(3));
                Assert.DoesNotContain("BOOKMARK.EXISTING", Body.InnerText);
                Assert.DoesNotContain("BOOKMARK.PROPOSED.START", Body.InnerText);

                // The site URL field becomes one hyperlink whose shown text and relationship
                // target are the same address.
                Hyperlink Link = Body.Descendants<Hyperlink>().Single();
                Assert.Equal("https://www.rfnsa.com.au/2000", Text(Link));
                Assert.Equal("https://www.rfnsa.com.au/2000", Word.MainDocumentPart.HyperlinkRelationships.Single(r => r.Id == Link.Id).Uri.OriginalString);
                Assert.DoesNotContain("SITE.RFNSA.SITE_URL", Body.InnerText);

                TableCell Compliance = Body.Elements<Table>().Last().Descendants<TableCell>().Last();
                // The fill between CALC.COMPLIANCE.START and END colours the cell, and its runs
                // turn white.
                Assert.Equal("008000", Compliance.TableCellProperties.Shading.Fill.Value);
                Assert.Equal("Within the public limits", Text(Compliance));
                Assert.All(Compliance.Descendants<RunProperties>(), r => Assert.Equal("FFFFFF", r.Color.Val.Value));
                Assert.DoesNotContain("CALC.COMPLIANCE.START", Compliance.InnerText);
            }

            ReportField[] Fields = Data["Fields"].ToObject<ReportField[]>();
            // The test expects the last data field to be the compliance action. Changing it to a
            // ForeColor-only Style leaves no cell shading but keeps the text.
            Fields.Last().Value = "Action=Style|ForeColor:0,0,255";
            using(WordprocessingDocument Word = WordprocessingDocument.Open(Generate(null, Fields), false))
            {
                TableCell Compliance = Word.MainDocumentPart.Document.Body.Elements<Table>().Last().Descendants<TableCell>().Last();
                Assert.Null(Compliance.TableCellProperties?.Shading);
                Assert.Equal("Within the public limits", Text(Compliance));
            }
        }

        [Theory]
        [InlineData("12", "EME", "Report for Hilltop Tower - site 2000 - page 1")]
        [InlineData("11", "EME_EMI", "Report for Hilltop Tower - site 2000 - page 1")]
        [InlineData("11", "EME", "Hilltop Tower EME report")]
        public void GenerateReport_FillsTheFooterFromVersion12AndEmeEmiElseTakesTheFooterField(string Version, string ReportID, string Expected)
        {
            // The edits go to a copy, so the shared template stays unchanged for the other tests.
            string Copy = Temp(".dotx");
            File.Copy(Template, Copy);
            using(WordprocessingDocument Word = WordprocessingDocument.Open(Copy, true))
            {
                CustomDocumentProperty[] Properties = Word.CustomFilePropertiesPart.Properties.Elements<CustomDocumentProperty>().ToArray();
                // The first two custom properties are ReportVersion and ReportID, in the order
                // GetDocumentCustomProperties lists them.
                Properties[0].VTLPWSTR.Text = Version;
                Properties[1].VTLPWSTR.Text = ReportID;
            }

            using(WordprocessingDocument Word = WordprocessingDocument.Open(Generate(Copy), false))
            {
                Footer Footer = Word.MainDocumentPart.FooterParts.Single().Footer;
                Assert.Equal(Expected, Text(Footer));
                // Only version 11 with EME takes the footer field, and its runs must be Arial
                // Narrow at size 16 in half-points.
                if(Version == "11" && ReportID == "EME")
                    Assert.All(Footer.Descendants<RunProperties>(), r => Assert.Equal(("16", "Arial Narrow"), (r.FontSize.Val.Value, r.RunFonts.Ascii.Value)));
            }
        }

        [Fact]
        public void SaveToPdf_WritesTheReportTextAndDocumentInformation()
        {
            string Report = Generate(), Pdf = Temp(".pdf");
            Assert.True(new RFMapReporting().SaveToPdf(Report, Pdf, Data["Info"].ToString()));

            // The "-" argument makes pdftotext write to standard output.
            string Text = Run("pdftotext", $"\"{Pdf}\" -");
            foreach(string Line in new[] { "EME report: Hilltop Tower", "Existing systems: GSM900 and LTE1800.", "LTE1800", "Report for Hilltop Tower - site 2000" })
                Assert.Contains(Line, Text);

            string Info = Run("pdfinfo", $"\"{Pdf}\"");
            Assert.Matches(@"Title:\s+EME report - Hilltop Tower", Info);
            Assert.Matches(@"Subject:\s+Site No - 2000", Info);
            Assert.Matches(@"Author:\s+A. Engineer", Info);
            // The Producer pattern allows any prefix before RF-Map 5.
            Assert.Matches(@"Producer:\s+.*RF-Map 5", Info);
        }

        [Fact]
        public void SaveToPdf_ReturnsFalseAndWritesNothingForAMissingReportOrDataKey()
        {
            string Pdf = Temp(".pdf");
            var Reporting = new RFMapReporting();
            // A report path that doesn't exist returns false.
            Assert.False(Reporting.SaveToPdf(Temp(".docx"), Pdf, Data["Info"].ToString()));
            // Info JSON without one of the keys SaveToPdf needs also returns false.
            Assert.False(Reporting.SaveToPdf(Generate(), Pdf, "{\"Title\":\"T\",\"SiteID\":\"1\",\"User\":\"U\"}"));
            // Neither failure leaves a PDF behind.
            Assert.False(File.Exists(Pdf));
        }
    }
}
