// Stand-in for DevExpress.XtraRichEdit and DevExpress.Office (DevExpress is not served): the document server, the
// formats and units, and the merge-field list types, with only the members that RF-Map.NET calls.
using System;
using System.IO;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.Office
{
    /// <summary>Units of the heights and widths that a document reads and sets: 1/300 inch, or millimetres</summary>
    public enum DocumentUnit { Document, Millimeter }
}

namespace DevExpress.XtraRichEdit
{
    /// <summary>Document formats; the stand-in reads and writes OpenXml (.docx, .dotx) only</summary>
    public enum DocumentFormat { Undefined, OpenXml, Doc }

    /// <summary>A document without a window: loads a document and exports it as PDF</summary>
    public class RichEditDocumentServer
    {
        public Document Document { get; } = new Document();

        public void LoadDocument(string fileName, DocumentFormat format) => Document.LoadDocument(fileName, format);

        public void ExportToPdf(Stream stream, PdfExportOptions options) => PdfWriter.Write(Document, stream, options);
    }

    /// <summary>A merge field name as the editor lists it</summary>
    public class MergeFieldName
    {
        public MergeFieldName(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; }
        public string DisplayName { get; }
    }

    /// <summary>The merge field names that the editor is about to list</summary>
    public class CustomizeMergeFieldsEventArgs : EventArgs
    {
        public MergeFieldName[] MergeFieldsNames { get; set; }
    }
}
