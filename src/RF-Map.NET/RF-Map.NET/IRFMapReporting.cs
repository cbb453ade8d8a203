/*
 * Declares two internal enums and a dual COM interface, callable by early- and late-bound COM
 * clients, for report file operations.
 */
using System;
using System.Runtime.InteropServices;

namespace RF_Map2.NET
{
    /// <summary>
    /// Enums without an access modifier are internal, so COM clients never see them.
    /// </summary>
    enum FieldAction
    {
        None,
        Replace,
        Hyperlink,
        SaveDocLocation,
        Style
    }
    enum FieldType
    {
        StringField,
        ArrayField,
        GraphicField,
        ActionField
    }
    /// <summary>
    /// COM clients bind to this fixed GUID, so changing it or reordering members breaks existing
    /// callers.
    /// </summary>
    [ComVisible(true)]
    [GuidAttribute("430AC878-E681-44D6-82B7-F89D4A8CF5C6")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRFMapReporting
    {
        bool OpenDocument(string Filename);
        bool GenerateReport(IRFMapReportField[] ReportData, string Filename);
        void EditReport(string Filename, bool IsTemplate);
        string[] GetReportFields();
        string[] GetDocumentCustomProperties();
        bool SaveToPdf(String Filename, String PdfFilename, String Data);
        string UploadRFIReport(string APIKey, string APISecret, string URL, string PDFFilename, string TemplateVersion, string RFMapVersion, string NADVersion, string Comment);
        string RFNSAAPILogin(string APIKey, string APISecret, string URL);
    }
}
