using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RF_Map2.NET;

namespace RFMapExample
{
    /// <summary>
    /// A report field as RF-Map hands it in
    /// </summary>
    class ReportField : IRFMapReportField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int FieldType { get; set; }
    }

    /// <summary>
    /// Does what RF-Map does: opens a template, lists its fields and custom properties, generates the report, saves it as
    /// PDF and, given an RFNSA URL with API key and secret, logs in and uploads the PDF
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if(args.Length < 3)
            {
                Console.Error.WriteLine("usage: RFMapExample.exe <template.dotx> <data.json> <report.docx> [<RFNSA URL> <API key> <API secret>]");
                return 2;
            }

            var Reporting = new RFMapReporting();
            JObject Data = JObject.Parse(File.ReadAllText(args[1]));

            Reporting.OpenDocument(args[0]);
            Console.WriteLine("Merge fields: " + string.Join(", ", Reporting.GetReportFields()));
            string[] Properties = Reporting.GetDocumentCustomProperties();
            Console.WriteLine("Custom properties: " + string.Join(", ", Properties));

            Reporting.GenerateReport(Data["Fields"].ToObject<ReportField[]>(), args[2]);
            Console.WriteLine("Report: " + args[2]);

            string PdfFilename = Path.ChangeExtension(args[2], ".pdf");
            bool Saved = Reporting.SaveToPdf(args[2], PdfFilename, Data["Info"].ToString());
            Console.WriteLine("PDF: " + (Saved ? PdfFilename : "not saved"));

            if(args.Length >= 6)
            {
                string Property(string Name) => Properties.FirstOrDefault(p => p.StartsWith(Name + "="))?.Substring(Name.Length + 1) ?? "";

                Console.WriteLine("RFNSA login: " + Reporting.RFNSAAPILogin(args[4], args[5], args[3]));
                Console.WriteLine("RFNSA upload: " + Reporting.UploadRFIReport(args[4], args[5], args[3], PdfFilename,
                    Property("RFMap.ReportVersion"), "RF-Map.NET example", Property("RFMap.NADVersion"), "Uploaded by the RF-Map.NET example"));
            }

            return Saved ? 0 : 1;
        }
    }
}
