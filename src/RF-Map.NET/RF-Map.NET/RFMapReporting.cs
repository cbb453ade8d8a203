/*
 * Fills report templates with data, lets users edit them, exports them to PDF and sends signed
 * HTTP requests, all through one DevExpress RichEditDocumentServer held in richServer.
 * OpenDocument must load a document first; GenerateReport then builds a name lookup, walks every
 * field through ProcessFields and dispatches merge fields by type to the text, table, image or
 * action writers. Action fields share state in actionFieldData: a SaveDocLocation action queues
 * its field, and later None, Replace or Style actions with the same base name take it from that
 * queue, so the marker must come earlier in document order. The footer is filled afterwards,
 * depending on the document's custom properties, and the result is saved as OpenXml.
 * UploadRFIReport and RFNSAAPILogin wait synchronously on DoHttpRequestAsync, which signs each
 * attempt and retries while the response is empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using DevExpress.Office;
using DevExpress.Xpf.Bars;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace RF_Map2.NET
{
    /// <summary>
    /// COM clients reach the class only through IRFMapReporting, because ClassInterfaceType.None
    /// suppresses the automatic class interface, and the fixed Guid keeps its CLSID the same across
    /// builds.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("CB351B9D-7E53-4C7D-89E9-4C446056CF07")]
    public class RFMapReporting: IRFMapReporting
    {
        /// <summary>
        /// The one document that every public method reads or changes. OpenDocument and SaveToPdf
        /// replace its content, while GenerateReport changes it in place, so a second
        /// GenerateReport call without reloading works on an already filled document.
        /// </summary>
        private RichEditDocumentServer richServer = new RichEditDocumentServer();
        /// <summary>
        /// Key is the action field name with ".START" and ".END" removed; each list is a first-in,
        /// first-out queue of Field objects added by SaveDocLocation and taken from the front by
        /// None, Replace and Style. A key is removed once its list is empty. Those three actions
        /// look the key up with the indexer, so without an earlier SaveDocLocation for the same
        /// name they throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, List<object>> actionFieldData = new Dictionary<string, List<object>>();

        #region PRIVATE
        /// <summary>
        /// Converts a file extension to the equivelent DocumentFormat value
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        private DocumentFormat FileExtensionToDocumentFormat(string Filename)
        {
            // GetExtension returns the extension with its leading dot, and the comparisons below
            // are case-sensitive, so "report.DOCX" maps to Undefined.
            string FileExtension = Path.GetExtension(Filename);
            DocumentFormat DocFormat = DocumentFormat.Undefined;
            
            // Templates and documents of the same generation share a format: .dotx and .docx both
            // load as OpenXml, and .dot and .doc both load as Doc.
            if(FileExtension == ".dotx" || FileExtension == ".docx")
                DocFormat = DocumentFormat.OpenXml; 
            else if(FileExtension == ".dot" || FileExtension == ".doc")
                DocFormat = DocumentFormat.Doc;

            // Any other extension, for example ".rtf", returns Undefined and leaves the format
            // choice to the loader.
            return DocFormat;
        }

        /// <summary>
        /// Gets the character properties for the range provided
        /// </summary>
        /// <param name="range">Field range</param>
        /// <returns></returns>
        private RFMapCharacterProperties GetCharacterProperties(DocumentRange range)
        {
            // The sub-document update and the character update are opened and then closed in
            // reverse order. The properties are wrapped into an RFMapCharacterProperties while the
            // character update is still open.
            SubDocument doc = range.BeginUpdateDocument();
            CharacterProperties fieldCharacterProperties = doc.BeginUpdateCharacters(range);
            RFMapCharacterProperties properties = new RFMapCharacterProperties(fieldCharacterProperties);
            doc.EndUpdateCharacters(fieldCharacterProperties);
            range.EndUpdateDocument(doc);
            
            return properties;
        }

        /// <summary>
        /// Sets the character properties for the range provided
        /// </summary>
        /// <param name="range">Field range</param>
        /// <param name="properties">Character properties</param>
        private void SetCharacterProperties(DocumentRange range, RFMapCharacterProperties properties)
        { 
            SubDocument doc = range.BeginUpdateDocument();
            CharacterProperties charProps = doc.BeginUpdateCharacters(range);
            // Each property that comes back null from the stored RFMapCharacterProperties falls
            // back to the document's default character property of the same kind, so the inserted
            // text always gets a concrete font size, name, colour, bold and italic setting.
            charProps.FontSize = properties.FontSize ?? richServer.Document.DefaultCharacterProperties.FontSize;
            charProps.FontName = properties.FontName ?? richServer.Document.DefaultCharacterProperties.FontName;
            charProps.ForeColor = properties.ForeColor ?? richServer.Document.DefaultCharacterProperties.ForeColor;
            charProps.Bold = properties.Bold ?? richServer.Document.DefaultCharacterProperties.Bold;
            charProps.Italic = properties.Italic ?? richServer.Document.DefaultCharacterProperties.Italic;
            doc.EndUpdateCharacters(charProps);
            range.EndUpdateDocument(doc);
        }

        /// <summary>
        /// Replaces the existing date field with the new text
        /// </summary>
        /// <param name="Text">The new text to replace the date field result</param>
        /// <param name="field">Document date field</param>
        private DocumentRange ReplaceDateField(string Text, Field field)
        {
            // Samples the formatting of one character near the field result, deletes the whole
            // field (code and result), inserts Text where the result began and gives it the
            // sampled formatting. It returns the range of the new text.
            var doc = field.Range.BeginUpdateDocument();

            DocumentPosition Start = richServer.Document.CreatePosition(field.ResultRange.Start.ToInt());
            // For a field longer than one character the sample is taken one position after the
            // result start. For example, a result starting at 50 in a 30-character field samples
            // position 51, and a one-character field samples position 50.
            int StoreLast = (field.Range.Length > 1) ? 1 : 0;

            DocumentRange storeRange = richServer.Document.CreateRange(Start.ToInt() + StoreLast, 1);
            RFMapCharacterProperties Properties = GetCharacterProperties(storeRange);

            // The formatting has to be captured before this delete, because the sampled character
            // is inside the removed field.
            richServer.Document.Delete(field.Range);
            DocumentRange range = doc.InsertText(Start, Text);
            SetCharacterProperties(range, Properties);
            range.EndUpdateDocument(doc);
            
            return range;
        }

        /// <summary>
        /// Takes the formatting of the whole FieldRange, inserts Text at its start (the existing
        /// content stays after it) and applies that formatting to the inserted text only. Callers
        /// remove the old content themselves, as ProcessFields does with the field result.
        /// </summary>
        private DocumentRange OutputText(string Text, DocumentRange FieldRange)
        {
            var doc = FieldRange.BeginUpdateDocument();
            RFMapCharacterProperties Properties = GetCharacterProperties(FieldRange);
            DocumentRange range = doc.InsertText(FieldRange.Start, Text);
            SetCharacterProperties(range, Properties);
            FieldRange.EndUpdateDocument(doc);

            return range;
        }

        /// <summary>
        /// A string field writes its Value in front of the field's current result, keeping the
        /// result's formatting.
        /// </summary>
        private DocumentRange OutputTextField(IRFMapReportField ReportField, Field Field)
        {
            return OutputText(ReportField.Value, Field.ResultRange);
        }

        /// <summary>
        /// Splits a cell value into display text and a brace-delimited style block, using the first
        /// "{" and the first "}". For example, "12.5{\"Bold\":true}" gives ("12.5",
        /// "{\"Bold\":true}"). Any text after the closing brace is dropped, so "a{...}b" gives "a".
        /// Without a valid brace pair the whole text is returned with an empty style string.
        /// </summary>
        private Tuple<string, string> GetTextAndStyle(string Text)
        {
            bool StyleSpecified = false;
            int StartIndex = Text.IndexOf("{");
            int FinishIndex = Text.IndexOf("}");

            // Both braces must exist and the closing one must come after the opening one, so "}a{"
            // is treated as plain text.
            if(StartIndex >= 0 & FinishIndex > 0 & FinishIndex > StartIndex)
                StyleSpecified = (FinishIndex > 0 & FinishIndex > StartIndex);

            string FinalText, Styles;

            if(StyleSpecified)
            {
                FinalText = Text.Substring(0, StartIndex);
                Styles = Text.Substring(StartIndex, (FinishIndex - StartIndex) + 1);
            }
            else
            {
                FinalText = Text;
                Styles = String.Empty;
            }

            return Tuple.Create(FinalText, Styles);
        }

        private bool OutputArrayField(IRFMapReportField ReportField, Field Field)
        {
            // Value holds table rows separated by CRLF and cells separated by '|'. Each cell may
            // have a "label=" prefix and a trailing JSON style block, for example
            // "Site=A|Level=3.2{\"Bold\":true}\r\nB|1.1". Empty lines are dropped by
            // RemoveEmptyEntries.
            string[] RowData = ReportField.Value.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            DocumentRange range = Field.ResultRange;
            // The data is written only when the field sits inside a table cell. Outside a table
            // nothing is written, but the method still returns true and ProcessFields still
            // deletes the field result.
            TableCell cell = richServer.Document.Tables.GetTableCell(range.Start);
            if(cell != null)
            {
                Table table = cell.Table;
                // The field's cell is the top-left corner. Data fills rightwards from this column
                // index and downwards from this row index.
                int ColumnStart = cell.Index;
                int RowIndex = cell.Row.Index;
                System.Drawing.Color TableCellColor = cell.BackgroundColor;
                // The starting cell's background and foreground colour serve as the reference for
                // data cells that have no style block.
                CharacterProperties StartTableCellStyle = richServer.Document.BeginUpdateCharacters(cell.Range);

                for(int RowDataIndex = 0; RowDataIndex < RowData.Count(); RowDataIndex++)
                {
                    // Rows are appended when the data runs past the end of the table. For example,
                    // a field at row index 1 of a 3-row table with 4 data lines needs indices 1 to
                    // 4, so two rows are appended. Columns are never added.
                    if(RowIndex + RowDataIndex > table.Rows.Count - 1)
                        table.Rows.Append();
                    
                    // A line without '|' becomes a single cell.
                    string[] ColumnData = RowData[RowDataIndex].Split(new char[] {'|'});

                    for(int ColumnIndex = 0; ColumnIndex < ColumnData.Count(); ColumnIndex++)
                    {
                        cell = table.Cell(RowIndex + RowDataIndex, ColumnStart + ColumnIndex);
                        range = cell.Range;

                        string DataText;
                        // With a "label=" prefix only the part after the first '=' is kept, so
                        // "Level=3.2" gives "3.2" and "a=b=c" gives "b". Without '=' the whole
                        // cell text is used.
                        string[] DataTextPair = ColumnData[ColumnIndex].Split(new char[] { '=' });
                        
                        if(DataTextPair.Length > 1)
                            DataText = DataTextPair[1];
                        else
                            DataText = DataTextPair[0];

                        Tuple<string, string> TextAndStyle = GetTextAndStyle(DataText);
                        string FinalText = TextAndStyle.Item1;
                        string Styles = TextAndStyle.Item2;

                        // The text goes in front of any content already in the cell.
                        OutputText(FinalText, range);

                        if(!string.IsNullOrEmpty(Styles))
                        {
                            // The style block is parsed as a dynamic JSON object, for example
                            // {"CellBackgroundColor":[200,200,200],"ForeColor":[255,0,0],"Bold":true}.
                            // Colours are [red, green, blue] arrays, and each key is optional.
                            dynamic StyleData = JsonConvert.DeserializeObject<object>(Styles);

                            if(StyleData.ContainsKey("CellBackgroundColor"))
                            {
                                int Red, Green, Blue;
                                Red = (int)StyleData["CellBackgroundColor"][0].Value;
                                Green = (int)StyleData["CellBackgroundColor"][1].Value;
                                Blue = (int)StyleData["CellBackgroundColor"][2].Value;
                                // Color.FromArgb requires each component to be between 0 and 255
                                // and throws ArgumentException otherwise.
                                cell.BackgroundColor = System.Drawing.Color.FromArgb(Red, Green, Blue);
                            }
                            
                            if(StyleData.ContainsKey("ForeColor"))
                            {
                                CharacterProperties charProps = richServer.Document.BeginUpdateCharacters(cell.Range);

                                int Red, Green, Blue;
                                Red = (int)StyleData["ForeColor"][0].Value;
                                Green = (int)StyleData["ForeColor"][1].Value;
                                Blue = (int)StyleData["ForeColor"][2].Value;
                                charProps.ForeColor = System.Drawing.Color.FromArgb(Red, Green, Blue);
                                
                                richServer.Document.EndUpdateCharacters(charProps);
                            }
                            
                            if(StyleData.ContainsKey("Bold"))
                            {
                                CharacterProperties charProps = richServer.Document.BeginUpdateCharacters(cell.Range);
                                charProps.Bold = (bool)StyleData["Bold"];
                                richServer.Document.EndUpdateCharacters(charProps);
                            }
                        }
                        else
                        {
                            // A cell with no style block is reset to the starting cell's
                            // background and foreground colour and made non-bold, so it does not
                            // keep formatting from the template cell it overwrites.
                            cell.BackgroundColor = TableCellColor;

                            CharacterProperties charProps = richServer.Document.BeginUpdateCharacters(cell.Range);
                            charProps.Bold = false;
                            charProps.ForeColor = StartTableCellStyle.ForeColor;
                            richServer.Document.EndUpdateCharacters(charProps);
                        }
                        
                        // The cell spacing is set to the same value on every pass, so only the
                        // value matters, not how often it is set.
                        table.TableCellSpacing = 0.1f;
                    }
                }

                // Only this field name gets a closing row: one extra row 1 mm high with
                // transparent cells.
                if(ReportField.Name == "RTS.LIST.EXISTINGANDPROPOSED")
                {
                    TableRow RowEnd = table.Rows.Append();
                    
                    RowEnd.HeightType = HeightType.Exact;
                    DocumentUnit storeDocumentUnits = richServer.Document.Unit;
                    // The document unit is switched to millimetres so that the 1f height means 1
                    // mm, then restored so that later measurements keep the caller's unit.
                    richServer.Document.Unit = DocumentUnit.Millimeter;
                    RowEnd.Height = 1f;
                    richServer.Document.Unit = storeDocumentUnits;

                    for(int CellIndex = 0; CellIndex < RowEnd.Cells.Count; CellIndex++)
                        RowEnd.Cells[CellIndex].BackgroundColor = System.Drawing.Color.Transparent;
                }
            }

            // The result is true in every case, including when the field is not in a table.
            return true;
        }

        /// <summary>
        /// Value is a Base64 image. It is decoded into a memory stream, rewound to position 0 so
        /// the image source reads from the start, and inserted at the start of the field result.
        /// </summary>
        private bool OutputGraphicField(IRFMapReportField ReportField, Field Field)
        {
            MemoryStream ImageStream = new MemoryStream();
            // Invalid Base64 makes Convert.FromBase64String throw FormatException, which
            // propagates out of GenerateReport.
            byte[] ImageBytes = Convert.FromBase64String(ReportField.Value);
            
            ImageStream.Write(ImageBytes, 0, ImageBytes.Length);
            ImageStream.Position = 0;
            
            var source = DocumentImageSource.FromStream(ImageStream);
            
            var image = richServer.Document.Images.Insert(Field.ResultRange.Start, source);
            TableCell cell = richServer.Document.Tables.GetTableCell(Field.ResultRange.Start);
            
            if(cell != null)
                image.Size = new System.Drawing.SizeF(cell.PreferredWidth, cell.PreferredWidth);

            return true;
        }

        /// <summary>
        /// Value has the form "anything=Action|argument", for example "ACTION=Replace|N/A". The
        /// text after the first '=' is split on '|', and its first part, trimmed, names the
        /// FieldAction.
        /// </summary>
        private bool OutputActionField(IRFMapReportField ReportField, Field Field)
        {
            // Removing ".START" and ".END" lets a start field and an end field share one key. For
            // example, "BOOKMARK.EXISTING.START" and "BOOKMARK.EXISTING.END" both become
            // "BOOKMARK.EXISTING".
            string FieldName = ReportField.Name.Replace(".START", "").Replace(".END", "");
            // A Value without '=' throws IndexOutOfRangeException here.
            string FieldValue = ReportField.Value.Split(new char[] { '=' })[1];
            string[] FieldValues = FieldValue.Split(new char[] { '|' });
            string FieldActionText = FieldValues[0].Trim();

            // IsEnumDefined is case-sensitive and matches member names exactly. Unknown action
            // text does nothing and still returns true.
            if(typeof(FieldAction).IsEnumDefined(FieldActionText))
            {
                FieldAction Action = (FieldAction)Enum.Parse(typeof(FieldAction), FieldActionText);
                
                switch(Action)
                {
                    // None: if the queued marker field is still valid, it is taken off the queue,
                    // deleted, and the optional argument (or an empty string) is written where its
                    // result began. An invalid marker stays at the head of the queue.
                    case FieldAction.None:
                        Field SaveLocationField = actionFieldData[FieldName].First() as Field;
                        
                        if((SaveLocationField as DevExpress.XtraRichEdit.API.Native.Implementation.NativeField).IsValid)
                        {
                            actionFieldData[FieldName].RemoveAt(0);

                            if(actionFieldData[FieldName].Count == 0)
                                actionFieldData.Remove(FieldName);

                            DocumentPosition start = SaveLocationField.ResultRange.Start;
                            
                            richServer.Document.Delete(SaveLocationField.Range);
                            DocumentRange storeRange = richServer.Document.CreateRange(start, 1);

                            // The argument is used only when the value has exactly one '|'. For
                            // example, "X=None|text" inserts "text", but "X=None|a|b" inserts
                            // nothing.
                            string StoreValue = (FieldValues.Count() == 2) ? FieldValues[1].Trim() : "";
                            richServer.Document.InsertText(storeRange.Start, StoreValue);
                        }
                        
                        break;
                    // Replace: everything from the queued marker's result start to the end of this
                    // field's result is replaced by the optional argument. For example, with a
                    // marker result starting at 100 and this result ending at 180, an 80-character
                    // range is replaced. The marker is dequeued without a validity check.
                    case FieldAction.Replace:
                        DocumentPosition Start = (actionFieldData[FieldName].First() as Field).ResultRange.Start;
                        
                        actionFieldData[FieldName].RemoveAt(0);
                        
                        if(actionFieldData[FieldName].Count == 0)
                            actionFieldData.Remove(FieldName);
                        
                        string ReplaceValue = (FieldValues.Count() == 2) ? FieldValues[1].Trim() : "";
                        DocumentPosition End = Field.ResultRange.End;
                        // The replacement text is inserted at the range start before the range is
                        // deleted.
                        DocumentRange range = richServer.Document.CreateRange(Start, End.ToInt() - Start.ToInt());
                        richServer.Document.InsertText(range.Start, ReplaceValue);
                        richServer.Document.Delete(range);
                        break;
                    // Hyperlink: requires an argument, so "X=Hyperlink" without '|' throws
                    // IndexOutOfRangeException. The URL text is written in front of the field,
                    // formatted like the field, linked to itself, and then the whole field is
                    // deleted.
                    case FieldAction.Hyperlink:
                        string URL = FieldValues[1];
                        DocumentRange FieldRange = OutputText(URL, Field.Range);
                        richServer.Document.Hyperlinks.Create(FieldRange).NavigateUri = URL;
                        richServer.Document.Delete(Field.Range);
                        break;
                    // SaveDocLocation queues this field under its base name. Several markers with
                    // the same name are used by later actions in the order they were processed.
                    case FieldAction.SaveDocLocation:
                        List<object> Fields = null;
                        
                        if (!actionFieldData.ContainsKey(FieldName))
                        {
                            Fields = new List<object>();
                            
                            Fields.Add(Field);
                            actionFieldData.Add(FieldName, Fields);
                        }
                        else
                        {
                            Fields = actionFieldData[FieldName];
                            Fields.Add(Field);
                        }
                        break;
                    // Style: the argument has the form "Action:values", for example
                    // "Style|CellBackgroundColor:200,200,200". Formatting is read from the queued
                    // marker before that marker may be deleted.
                    case FieldAction.Style:
                        Field StorageLocationField = actionFieldData[FieldName].First() as Field;
                        
                        // A style argument without ':' leaves a single element, so the colour
                        // lookup further down would fail only on the CellBackgroundColor path.
                        string[] FieldStyles = FieldValues[1].Split(new char[] {':'});
                        string FieldStyleAction = FieldStyles[0];
                        
                        // Only the foreground colour of this snapshot is changed below; its other
                        // properties are copied back onto the cell.
                        RFMapCharacterProperties Properties = GetCharacterProperties(StorageLocationField.ResultRange);
                        TableCell cell = null;

                        // Only CellBackgroundColor is handled. For any other style name the cell
                        // stays null, nothing is applied, and the marker is still dequeued and
                        // deleted.
                        if(FieldStyleAction == "CellBackgroundColor")
                        {
                            cell = richServer.Document.Tables.GetTableCell(Field.ResultRange.Start);

                            if(cell != null)
                            {
                                string[] ColourValue = FieldStyles[1].Split(new char[] {','});
                                int Red = int.Parse(ColourValue[0]);
                                int Green = int.Parse(ColourValue[1]);
                                int Blue = int.Parse(ColourValue[2]);
                                cell.BackgroundColor = System.Drawing.Color.FromArgb(Red, Green, Blue);
                            }
                        }

                        // The marker is dequeued and deleted only while it is still valid, as in
                        // the None action.
                        if((StorageLocationField as DevExpress.XtraRichEdit.API.Native.Implementation.NativeField).IsValid)
                        {
                            actionFieldData[FieldName].RemoveAt(0);
                            
                            if(actionFieldData[FieldName].Count == 0)
                                actionFieldData.Remove(FieldName);

                            richServer.Document.Delete(StorageLocationField.Range);
                        }

                        // The cell text gets the marker's formatting with a white foreground, and
                        // only when this field lies in a table cell.
                        Properties.ForeColor = System.Drawing.Color.White;

                        if(cell != null)
                            SetCharacterProperties(cell.Range, Properties);
                        break;
                    default:
                        // This is reached only by a FieldAction member that none of the cases
                        // above handles.
                        throw new InvalidEnumArgumentException("Unrecognized FieldAction value.");
                }
            }

            return true;
        }

        /// <summary>
        /// Outputs a field from the provided data in place of the provided document field
        /// </summary>
        /// <param name="ReportField">The field to use to output the data</param>
        /// <param name="Field">The document field</param>
        private void OutputField(IRFMapReportField ReportField, Field Field)
        {
            // ReportField.FieldType is an int carried across the interface and is cast to
            // FieldType here. An undefined number throws InvalidEnumArgumentException.
            switch((FieldType)ReportField.FieldType)
            {
                case FieldType.StringField:
                    OutputTextField(ReportField, Field);
                    break;
                case FieldType.ArrayField:
                    OutputArrayField(ReportField, Field);
                    break;
                case FieldType.GraphicField:
                    OutputGraphicField(ReportField, Field);
                    break;
                case FieldType.ActionField:
                    OutputActionField(ReportField, Field);
                    break;
                default:
                    throw new InvalidEnumArgumentException("Unrecognized FieldType value.");
            }
        }

        /// <summary>
        /// Visits every field in Document. A merge field whose name is in ReportData and has a
        /// non-empty value is written; a merge field with an empty value is left as it is; a merge
        /// field with an unknown name has its result deleted. A non-merge field whose code contains
        /// "CREATEDATE" is replaced by today's local date as dd/MM/yyyy, and any other field is
        /// updated.
        /// </summary>
        private void ProcessFields(Dictionary<string, IRFMapReportField> ReportData, SubDocument Document)
        {
            // The field collection is copied first because writers delete and insert fields while
            // the loop runs.
            foreach(Field field in Document.Fields.ToList())
            {
                string FieldCode = Document.GetText(field.CodeRange);
                
                if(IsMergefield(FieldCode))
                {
                    string FieldName = ExtractFieldName(FieldCode);
                    // The old result range is captured before writing. The writers insert new text
                    // in front of it, so deleting this range afterwards removes only the stale
                    // result.
                    DocumentRange range = field.ResultRange;
                    
                    if(ReportData.ContainsKey(FieldName))
                    {
                        IRFMapReportField ReportField = ReportData[FieldName];

                        // A field with a null or empty value is skipped entirely and keeps its
                        // template result.
                        if(!string.IsNullOrEmpty(ReportField.Value))
                        {
                            OutputField(ReportField, field);
                        
                            // After writing, non-action fields lose their old result unless their
                            // name ends in ".START". Action fields lose it only when their name
                            // ends in ".END" or contains "BOOKMARK.EXISTING.START" or
                            // "BOOKMARK.PROPOSED.START". For example, an action field named
                            // "X.START" keeps its result and is left for a later action.
                            if((ReportField.FieldType != (int)FieldType.ActionField && !ReportField.Name.EndsWith(".START")) || 
                                (ReportField.FieldType == ((int)FieldType.ActionField) &&
                                (ReportField.Name.EndsWith(".END") || 
                                ReportData[FieldName].Name.Contains("BOOKMARK.EXISTING.START") || 
                                ReportData[FieldName].Name.Contains("BOOKMARK.PROPOSED.START"))))
                                Document.Delete(range);
                        }
                    }
                    else
                        Document.Delete(range);
                }
                else if(FieldCode.Contains("CREATEDATE"))
                    ReplaceDateField(DateTime.Now.ToString("dd/MM/yyyy"), field);
                else
                    field.Update();
            }
        }
        #endregion

        #region PUBLIC
        /// <summary>
        /// Opens the report document from the filesystem
        /// </summary>
        /// <param name="Filename">The document to open</param>
        /// <returns></returns>
        public bool OpenDocument(string Filename)
        {
            // Loads into the shared server; the format comes from the extension. Failures surface
            // as exceptions from the loader, and the return value is always true.
            richServer.Document.LoadDocument(Filename, FileExtensionToDocumentFormat(Filename));

            return true;
        }

        /// <summary>
        /// Generates an editable report using the field data provided
        /// </summary>
        /// <param name="ReportData">The field data used to fill the report with data</param>
        /// <param name="Filename">The report document path/filename</param>
        /// <returns></returns>
        public bool GenerateReport(IRFMapReportField[] ReportData, string Filename)
        {
            // Keys are upper-cased to match ExtractFieldName, which upper-cases the names read
            // from field codes. Two items whose names differ only in case make ToDictionary throw
            // ArgumentException.
            Dictionary<string, IRFMapReportField> ReportDataDictionary = ReportData.ToDictionary(item => item.Name.ToUpper(), item => item);

            // The body is filled before the footer, so SaveDocLocation markers in the body are
            // already queued when footer fields are processed.
            ProcessFields(ReportDataDictionary, richServer.Document);

            // Both custom properties are read as strings and decide below how the footer is
            // filled.
            string ReportVersion = richServer.Document.CustomProperties["RFMap.ReportVersion"].ToString();
            string ReportID = richServer.Document.CustomProperties["RFMap.ReportID"].ToString();
            double ReportVersionNumber;
            // A version that does not parse leaves bIsDouble false, so only the "FOOTER" text path
            // can apply.
            bool bIsDouble = Double.TryParse(ReportVersion, out ReportVersionNumber);
            
            // Only the primary footer of the first section is considered.
            Section s = richServer.Document.Sections[0];
            
            if(s.HasFooter(HeaderFooterType.Primary))
            {
                SubDocument FooterDoc = s.BeginUpdateFooter();
                
                // Footer fields are merged like the body when the version is numeric and at least
                // 12, or numeric with ReportID "EME_EMI". For example, "12" merges the fields,
                // while "11" with another ID uses the FOOTER fallback.
                if((bIsDouble && ReportVersionNumber >= 12) || (bIsDouble && ReportID == "EME_EMI"))
                    ProcessFields(ReportDataDictionary, FooterDoc);
                else if(ReportDataDictionary.Keys.Contains("FOOTER"))
                {
                    // The fallback replaces the whole footer content with the FOOTER value and
                    // sets it in 8 pt Arial Narrow. Without a FOOTER item the footer is left
                    // unchanged.
                    string FooterText = ReportDataDictionary["FOOTER"].Value;
                    FooterDoc.Replace(FooterDoc.Range, FooterText);
                    CharacterProperties FooterChars = FooterDoc.BeginUpdateCharacters(FooterDoc.Range);
                    FooterChars.FontSize = 8;
                    FooterChars.FontName = "Arial Narrow";
                    FooterDoc.EndUpdateCharacters(FooterChars);
                }

                // Ends the footer update that BeginUpdateFooter started; it runs on both paths.
                s.EndUpdateFooter(FooterDoc);
            }

            // The output is always OpenXml, whatever extension Filename has.
            richServer.Document.SaveDocument(Filename, DocumentFormat.OpenXml);

            return true;
        }

        /// <summary>
        /// Adds a merge field name to the report fields list
        /// </summary>
        /// <param name="Field">The document field</param>
        /// <param name="ReportFields">List to store all report field names for all report field types</param>
        /// <param name="Document">The document</param>
        public void AddReportField(Field Field, List<string> ReportFields, SubDocument Document)
        {
            // Adds the name of a merge field, extracted the same way ProcessFields does, so the
            // names match the keys GenerateReport uses. Other fields are ignored.
            string FieldCode = Document.GetText(Field.CodeRange);
            
            if(IsMergefield(FieldCode))
            {
                string FieldName = ExtractFieldName(FieldCode);
                // Duplicate names are kept, so a field used twice appears twice.
                ReportFields.Add(FieldName);
            }
        }

        /// <summary>
        /// Gets the array of report field names for the document
        /// </summary>
        /// <returns></returns>
        public string[] GetReportFields()
        {
            // Collects names from the same places GenerateReport fills: all body fields first,
            // then the first section's primary footer.
            List<string> ReportFields = new List<string>();

            foreach(Field field in richServer.Document.Fields.ToList())
                AddReportField(field, ReportFields, richServer.Document);

            // The footer is opened for update only to read its fields and is closed again.
            Section s = richServer.Document.Sections[0];
            
            if(s.HasFooter(HeaderFooterType.Primary))
            {
                SubDocument FooterDoc = s.BeginUpdateFooter();

                foreach(Field field in FooterDoc.Fields.ToList())
                    AddReportField(field, ReportFields, FooterDoc);

                s.EndUpdateFooter(FooterDoc);
            }

            return ReportFields.ToArray();
        }

        /// <summary>
        /// Gets the array of custom property names for the document
        /// </summary>
        /// <returns></returns>
        public string[] GetDocumentCustomProperties()
        {
            // Each custom property becomes a "Name=Value" line using the value's ToString.
            Dictionary<string, string> CustomProperties = new Dictionary<string, string>();

            foreach(string PropertyName in richServer.Document.CustomProperties.Names)
                CustomProperties.Add(PropertyName, richServer.Document.CustomProperties[PropertyName].ToString());
    
            var PropertyLines = new string[0];
            
            // With no custom properties an empty array is returned.
            if(CustomProperties != null && CustomProperties.Count > 0)
                PropertyLines =	CustomProperties.Select(x => x.Key + "=" + x.Value).ToArray();
    
            return PropertyLines;
        }

        private bool IsMergefield(string FieldCode)
        { 
            // The check is case-insensitive and matches anywhere in the code, so " mergefield
            // PLAN.MAP " counts as a merge field.
            return (FieldCode.ToUpper().Contains("MERGEFIELD")); 
        }

        private string ExtractFieldName(string FieldCode)
        { 
            // The removals are case-sensitive and run before ToUpper. For example, " MERGEFIELD
            // PLAN.MAP \* MERGEFORMAT " gives "PLAN.MAP", but a lower-case "mergefield x" gives
            // "MERGEFIELD X".
            return FieldCode.Replace("MERGEFIELD", "").Replace(@"\* MERGEFORMAT", "").Trim().ToUpper();
        }

        /// <summary>
        /// Edit the report in a Rich text Editor window
        /// </summary>
        /// <param name="Filename">The report document</param>
        /// <param name="IsTemplate">Is the document a template</param>
        public void EditReport(string Filename, bool IsTemplate)
        {
            // Opens a non-modal ReportEditor window on the file. In template mode it offers a
            // fixed merge-field list and the mail-merge ribbon page; otherwise it shows the Home
            // page and removes mail merge.
            var window = new ReportEditor();

            window.Title = "RF-Map report editor - " + Filename;
            window.Loaded += delegate(object s, RoutedEventArgs e)
                            {
                                // The window handle, and so the screen, is known only after
                                // Loaded. The window becomes 90% of the screen height and 1.414
                                // times as wide; for example, a 1080-pixel screen gives 972 by
                                // about 1374.
                                var n = Screen.FromHandle(new WindowInteropHelper(window).Handle);
                                window.Top = 20;
                                window.Left = 20;
                                window.Height = n.Bounds.Height * 0.9;
                                window.Width = window.Height * 1.414;
                            };
            
            //Load document
            window.dxRichEditor.LoadDocument(Filename, FileExtensionToDocumentFormat(Filename));
            
            if(IsTemplate)
            {
                // An empty list is set as the mail-merge data source. The field names offered to
                // the user come from the CustomizeMergeFields handler below.
                window.dxRichEditor.MailMergeOptions.DataSource = new List<object>();
                
                window.dxRichEditor.CustomizeMergeFields +=
                    delegate(object sender, CustomizeMergeFieldsEventArgs e)
                    {
                        // The editor's own names are copied and then cleared, so only the fixed
                        // list below is offered. Each entry pairs the name inserted into the
                        // document with its display text.
                        var fieldNames = new List<MergeFieldName>(e.MergeFieldsNames);
                        fieldNames.Clear();
        				
                        fieldNames.Add(new MergeFieldName("PLAN.MAP", "<<PLAN.MAP>> - Plan Map"));
                        fieldNames.Add(new MergeFieldName("PLAN.LOGO", "<<PLAN.LOGO>> - Plan Logo"));
                        fieldNames.Add(new MergeFieldName("PLAN.OBJECT_NAME", "<<PLAN.OBJECT_NAME>> - Plan name"));
                        fieldNames.Add(new MergeFieldName("PLAN.SNAPED_OBJECT_NAME", "<<PLAN.SNAPED_OBJECT_NAME>> - Name of the site which FPR is snapped to "));
                        fieldNames.Add(new MergeFieldName("PLAN.CREATOR_AFFILIATION", "<<PLAN.CREATOR_AFFILIATION>> - Plan creator affiliation"));
                        fieldNames.Add(new MergeFieldName("PLAN.EXTENT", "<<PLAN.EXTENT>> - Plan Extent"));
                        fieldNames.Add(new MergeFieldName("PLAN.OWNERCARRIER", "<<PLAN.OWNERCARRIER>> - Owner Carrier name"));
                        fieldNames.Add(new MergeFieldName("PLAN.CALCHEIGHT", "<<PLAN.CALCHEIGHT>> - Horizontal survey height (m)"));
                        fieldNames.Add(new MergeFieldName("PLAN.OutputUnits", "<<PLAN.OutputUnits>> - Current EME level units"));
                        fieldNames.Add(new MergeFieldName("PLAN.FPR_ORIGIN_X", "<<PLAN.FPR_ORIGIN_X>> - FPR’s origin X coordinate (m)"));
                        fieldNames.Add(new MergeFieldName("PLAN.FPR_ORIGIN_Y", "<<PLAN.FPR_ORIGIN_Y>> - FPR’s origin Y coordinate (m)"));
                        fieldNames.Add(new MergeFieldName("PLAN.FPR_BEARING", "<<PLAN.FPR_BEARING>> - FPR’s bearing (deg.)"));
                        fieldNames.Add(new MergeFieldName("PLAN.PEL_UNITS", "<<PLAN.PEL_UNITS>> - PEL Units"));
                        fieldNames.Add(new MergeFieldName("PLAN.PEL", "<<PLAN.PEL>> - PEL Value (in PEL units)"));
        				fieldNames.Add(new MergeFieldName("PLAN.MARKERTABLE", "<<PLAN.MARKERTABLE>> - Table of all Plan Markers"));
                        fieldNames.Add(new MergeFieldName("CALC.MAXEMEVALUE", "<<CALC.MAXEMEVALUE>> - Value of maximum EME level (in EME level units)"));
                        fieldNames.Add(new MergeFieldName("CALC.MAXEMEVALUENPEL", "<<CALC.MAXEMEVALUENPEL>> - Value of maximum EME level (in N*PEL units)"));
                        fieldNames.Add(new MergeFieldName("CALC.MAXEMEVALUEX", "<<CALC.MAXEMEVALUEX>> - X location of maximum EME level (m)"));
                        fieldNames.Add(new MergeFieldName("CALC.MAXEMEVALUEY", "<<CALC.MAXEMEVALUEY>> - Y location of maximum EME level (m)"));
                        fieldNames.Add(new MergeFieldName("CALC.MAXEXISTINGEMEVALUE", "<<CALC.MAXEXISTINGEMEVALUE>> - The maximum EME level for the existing systems"));
                        fieldNames.Add(new MergeFieldName("CALC.EXISTINGMAXEMEVALUER", "<<CALC.EXISTINGMAXEMEVALUER>> - Distance in meters from the maximum EME level location (exisitng)"));
                        fieldNames.Add(new MergeFieldName("CALC.MAXPROPOSEDEMEVALUE", "<<CALC.MAXPROPOSEDEMEVALUE>> - The maximum EME level for the proposed changes"));
                        fieldNames.Add(new MergeFieldName("CALC.PROPOSEDMAXEMEVALUER", "<<CALC.PROPOSEDMAXEMEVALUER>> - Distance in meters from the maximum EME level location (proposed)"));
                        fieldNames.Add(new MergeFieldName("FPR.CIRCULARBANDS.PROPOSEDMAXEME.TABLE", "<<FPR.CIRCULARBANDS.PROPOSEDMAXEME.TABLE>> - FPR circular bands table of distances"));
                        fieldNames.Add(new MergeFieldName("FPR.CIRCULARBANDS.MAXLEVEL.TABLE", "<<FPR.CIRCULARBANDS.MAXLEVEL.TABLE>> - FPR circular bands table of Max Levels"));
                        fieldNames.Add(new MergeFieldName("FPR.DISTANCESLIST", "<<FPR.DISTANCESLIST>> - List of FPR distance points (m)"));
                        fieldNames.Add(new MergeFieldName("FPR.DISTANCESTABLE", "<<FPR.DISTANCESTABLE>> - Table of FPR distance points (m)"));
                        fieldNames.Add(new MergeFieldName("FPR.EMEATDISTANCES", "<<FPR.EMEATDISTANCES>> - Table of EME levels at FPR distance points (in EME level units)"));
                        fieldNames.Add(new MergeFieldName("FPR.EMEATDISTANCESNPEL", "<<FPR.EMEATDISTANCESNPEL>> - Table of EME levels at FPR distance points (in N*PEL units)"));
                        fieldNames.Add(new MergeFieldName("FPR.RADIILIST.MAXEME", "<<FPR.RADIILIST.MAXEME>> - Table of Maximum EME level on FPR Radial Circles (in EME level units)"));
                        fieldNames.Add(new MergeFieldName("FPR.RADIILIST.MAXEME.DISTANCE", "<<FPR.RADIILIST.MAXEME.DISTANCE>> - Table of of FPR radii (distances) for FPR radial rings (circles)"));
                        fieldNames.Add(new MergeFieldName("FPR.RADIILIST.MAXEME.ANGLE", "<<FPR.RADIILIST.MAXEME.ANGLE>> - Table of angles for locating EME maximum on FPR radial rings (circles)"));
                        // This name is in mixed case, but ExtractFieldName upper-cases field
                        // codes, so it still matches the data key "FPR.CIRCULARBANDS.RANGE". The
                        // same applies to "PLAN.OutputUnits".
                        fieldNames.Add(new MergeFieldName("FPR.CircularBands.Range", "<<FPR.CIRCULARBANDS.RANGE>> - Table of circular band inner & outer  radial distances derived from FPR distances (m)"));
                        fieldNames.Add(new MergeFieldName("FPR.CIRCULARBANDS.MAXEME.DISTANCE", "<<FPR.CIRCULARBANDS.MAXEME.DISTANCE>> - Table of radial distance from FPR origin to location of max. EME value for each FPR radial band"));
                        fieldNames.Add(new MergeFieldName("FPR.CIRCULARBANDS.MAXEME.ANGLE", "<<FPR.CIRCULARBANDS.MAXEME.ANGLE>> - Table of angles from FPR origin for locating EME max value in each FPR radii Circular Band"));
                        fieldNames.Add(new MergeFieldName("FPR.CIRCULARBANDS.MAXEME", "<<FPR.CIRCULARBANDS.MAXEME>> - Table of Max. EME (in EME level units) in Circular Bands derived from FPR distances"));
                        fieldNames.Add(new MergeFieldName("SELECTION.TABLE.NAMES", "<<SELECTION.TABLE.NAMES>> - Names of user Selections (Marquee) for location of EME max"));
                        fieldNames.Add(new MergeFieldName("SELECTION.TABLE.LOCATION", "<<SELECTION.TABLE.LOCATION>> - Table of Locations/Dimensions of user Selections (Marquees) for location of EME max"));
                        fieldNames.Add(new MergeFieldName("SELECTION.TABLE.EME", "<<SELECTION.TABLE.EME>> - Maximum EME value in EME level units in user Selections (Marquees)"));
                        fieldNames.Add(new MergeFieldName("RTS.LIST.EXISTINGANDPROPOSED", "<<RTS.LIST.EXISTINGANDPROPOSED>> - Table of Radio Systems at the site"));
                        fieldNames.Add(new MergeFieldName("RTS.TABLE.NAMES", "<<RTS.TABLE.NAMES>> - Table of All RTS NAMES currently ticked as “active”on the Plan using “Plot by Selection”"));
                        fieldNames.Add(new MergeFieldName("SITE.SNAPED.SITE_ID", "<<SITE.SNAPED.SITE_ID>> - Snaped Site ID"));
                        fieldNames.Add(new MergeFieldName("SITE.TABLE.NAMES", "<<SITE.TABLE.NAMES>> - Table of All Site Names on the Plan"));
                        fieldNames.Add(new MergeFieldName("SITE.RFNSA.SITE_URL", "<<SITE.RFNSA.SITE_URL>> - Direct link to RFNSA Site"));
                        fieldNames.Add(new MergeFieldName("MARKER.MAXLEVEL.POI.TABLE", "<<MARKER.MAXLEVEL.POI.TABLE>> - Table of Max leveles at POIs"));
                        fieldNames.Add(new MergeFieldName("MARKER.HEIGHT_LIST.NAMES", "<<MARKER.HEIGHT_LIST.NAMES>> - List of Marker Names for markers with Height List items only"));
                        fieldNames.Add(new MergeFieldName("MARKER.HEIGHT_LIST.HEIGHTS", "<<MARKER.HEIGHT_LIST.HEIGHTS>> - List of Heights for each marker with Height List items. (m)"));
                        fieldNames.Add(new MergeFieldName("MARKER.HEIGHT_LIST.EME", "<<MARKER.HEIGHT_LIST.EME>> - List of EME values (in EME level units) at each height in Marker Height List for each Marker with Height List items"));
                        fieldNames.Add(new MergeFieldName("MARKER.MAXLEVEL.NAMES", "<<MARKER.MAXLEVEL.NAMES>> - Table of Marker Names for Maximum EME Level within height scan range "));
                        fieldNames.Add(new MergeFieldName("MARKER.MAXLEVEL.RELATIVE_GND_HEIGHTS", "<<MARKER.MAXLEVEL.RELATIVE_GND_HEIGHTS>> - Table of Marker Relative Ground Heights for Maximum EME Level within height scan range"));
                        fieldNames.Add(new MergeFieldName("MARKER.MAXLEVEL.HEIGHT_SCAN.RANGE", "<<MARKER.MAXLEVEL.HEIGHT_SCAN.RANGE>> - Table of Marker Height Scan Ranges for Maximum EME Level within height scan range"));
                        fieldNames.Add(new MergeFieldName("MARKER.MAXLEVEL.HEIGHT_SCAN.EME", "<<MARKER.MAXLEVEL.HEIGHT_SCAN.EME>> - Table of Marker Maximum EME Levels within height scan range"));
                        fieldNames.Add(new MergeFieldName("MARKER.MAXLEVEL.HEIGHT_SCAN.HEIGHTS", "<<MARKER.MAXLEVEL.HEIGHT_SCAN.HEIGHTS>> - Table of Marker Maximum EME Level Heights within height scan range"));

                        // The list must be assigned back because it is a separate copy of the
                        // event's array.
                        e.MergeFieldsNames = fieldNames.ToArray();
                    };
            }

            // Ribbon changes and zoom are applied once the editor control has loaded.
            window.dxRichEditor.Loaded += 
                delegate(object s, RoutedEventArgs e)
                {
                    window.dxRichEditor.ActiveView.ZoomFactor = 1.5f;

                    // The ribbon actions find ribbon elements by name; with no ribbon nothing is
                    // changed.
                    if(window.dxRichEditor.RibbonActions != null)
                    {
                        // Template mode selects the Mail Merge page and removes every
                        // preview-results item and then their group, so only field insertion stays
                        // on that page.
                        if(IsTemplate)
                        {
                            window.dxRichEditor.RibbonActions.Add(
                                new UpdateAction() { ElementName = "RibbonPage_MailMerge", PropertyName = "IsSelected", Value = true }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_FirstRecord" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_LastRecord" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_PreviousRecord" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_NextRecord" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_ViewMergedData" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_ShowAllFieldResults" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_ShowAllFieldCodes" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonItem_MailMerge_PreviewResults_MailMerge" }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonGroup_MailMerge_PreviewResults" }
                            );
                        }
                        else
                        {
                            // A normal report opens on the Home page, and the Mail Merge page is
                            // removed.
                            window.dxRichEditor.RibbonActions.Add(
                                new UpdateAction() { ElementName = "RibbonPage_Home", PropertyName = "IsSelected", Value = true }
                            );

                            window.dxRichEditor.RibbonActions.Add(
                                new RemoveAction() { ElementName = "RibbonPage_MailMerge" }
                            );
                        }
                    }
                };

            // Show returns at once; the window lives on after this method ends.
            window.Show();
        }

        /// <summary>
        /// Saves the report document as PDF
        /// </summary>
        /// <param name="Filename">The report document</param>
        /// <param name="PdfFilename">The PDF document</param>
        /// <param name="Data">Document data converted into a JSON string</param>
        /// <returns></returns>
        public bool SaveToPdf(string Filename, string PdfFilename, string Data)
        {
            // Data must be a JSON object of string values. Invalid JSON throws here, outside the
            // try block, so the exception reaches the caller instead of giving false.
            Dictionary<string, string> InfoValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(Data);
            bool ResultOK = true;

            try
            {
                DevExpress.XtraPrinting.PdfExportOptions exportOptions = new DevExpress.XtraPrinting.PdfExportOptions();
                // A missing "Title", "SiteID", "User" or "Producer" key throws
                // KeyNotFoundException inside the try block, which makes the method return false.
                exportOptions.DocumentOptions.Title = InfoValues["Title"];
                exportOptions.DocumentOptions.Subject = "Site No - " + InfoValues["SiteID"];
                exportOptions.DocumentOptions.Author = InfoValues["User"];
                exportOptions.DocumentOptions.Producer = InfoValues["Producer"];
                exportOptions.Compressed = true;
                // The export is compressed, uses the highest JPEG quality and has its encryption
                // level set to AES128.
                exportOptions.PasswordSecurityOptions.EncryptionLevel = DevExpress.XtraPrinting.PdfEncryptionLevel.AES128;
                exportOptions.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Highest;

                // Loading replaces the shared document, so any unsaved result of GenerateReport is
                // discarded. The file is always read as OpenXml.
                richServer.LoadDocument(Filename, DocumentFormat.OpenXml);

                // FileMode.Create overwrites an existing PDF, and the stream is closed even when
                // the export throws.
                using(FileStream outStream = new FileStream(PdfFilename, FileMode.Create))
                {
                    richServer.ExportToPdf(outStream, exportOptions);
                }
            }
            catch(Exception)
            {
                // Every failure inside the try block becomes false, and the exception itself is
                // discarded.
                ResultOK = false;
            }

            return ResultOK;
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 bytes of Text, keyed with the UTF-8 bytes of Key.
        /// </summary>
        private static string GetHMACSHA256(string Key, string Text)
        {
            byte[] TextBytes = Encoding.UTF8.GetBytes(Text);
            byte[] result;

            using(HMACSHA256 HMACSHA256 = new HMACSHA256(Encoding.UTF8.GetBytes(Key)))
            {
                result = HMACSHA256.ComputeHash(TextBytes);
            }

            // The 32-byte hash becomes 64 lower-case hex characters without dashes.
            return BitConverter.ToString(result).Replace("-", "").ToLower();
        }

        /// <summary>
        /// One HttpClient is shared by all calls and uses a proxy with the current user's default
        /// credentials.
        /// </summary>
        private static HttpClient Client = new HttpClient(new HttpClientHandler{ DefaultProxyCredentials = CredentialCache.DefaultCredentials, UseProxy = true });

        /// <summary>
        /// Sends one signed request per attempt and returns the response body. The attempt is
        /// repeated while the body is empty, up to six attempts, so an empty string can still be
        /// returned.
        /// </summary>
        private static async Task<string> DoHttpRequestAsync(string APIKey, string APISecret, HttpMethod httpMethod, string URL, HttpContent Content)
        {
            // retryCount is raised at the start of each attempt and the loop runs while it is at
            // most 5, so attempt 6 is the last.
            int retryCount = 0;
            string jsonResponse = "";
            HttpContent content = null;

            //retry if there's a network failure - because the Gov desktops keep firewalling connections
            do
            {
                // Each attempt builds a fresh StreamContent from a memory copy of Content, so
                // every request message gets its own body.
                if(Content != null)
                {
                    //Workaround .NET 4.8 issue - https://github.com/aspnet/AspNetWebStack/issues/149
                    MemoryStream ms = new MemoryStream();
                    await Content.CopyToAsync(ms);
                    ms.Position = 0;
                    content = new StreamContent(ms);
                
                    if(Content.Headers != null)
                        Content.Headers.ToList().ForEach(header => content.Headers.Add(header.Key, header.Value));
                }

                DateTimeOffset CurrentDate = DateTimeOffset.Now;
                // Subtracting the Unix epoch from DateTimeOffset.Now takes the offset into
                // account, so the result is milliseconds since the epoch in UTC.
                DateTimeOffset UnixDate = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
                TimeSpan Elapsed = CurrentDate - UnixDate;
                
                // The milliseconds are truncated to a whole number and a new timestamp is made on
                // every attempt.
                string TimeStamp = ((long)Elapsed.TotalMilliseconds).ToString();

                // The signature is the HMAC of the key and timestamp joined without a separator,
                // keyed with APISecret. It is sent with the key and timestamp in the X-API-KEY,
                // X-TIMESTAMP and X-SIGN headers.
                string StringToSign = APIKey + TimeStamp;
                string Signature = GetHMACSHA256(APISecret, StringToSign);

                HttpRequestMessage Request = new HttpRequestMessage(httpMethod, URL);
                Request.Headers.Add("X-API-KEY", APIKey);
                Request.Headers.Add("X-TIMESTAMP", TimeStamp);
                Request.Headers.Add("X-SIGN", Signature);

                Request.Content = content;

                try
                {
                    retryCount++;
                    // The OR adds TLS 1.0, 1.1 and 1.2 to the process-wide setting and keeps any
                    // protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    HttpResponseMessage Response = await Client.SendAsync(Request, HttpCompletionOption.ResponseContentRead);
                    // After each successful send the thread is blocked for 700 ms before the body
                    // is read.
                    System.Threading.Thread.Sleep(700);
                    jsonResponse = await Response.Content.ReadAsStringAsync();
                }
                catch (System.Exception e)
                {
                    // An exception with this HResult is swallowed and the loop retries, unless its
                    // inner exception reports ConnectFailure, which ends the loop with "Unable to
                    // connect" text. Any other exception is rethrown as a plain Exception that
                    // keeps only the message.
                    if (e.HResult == -2146233088)
                    {
                        // ignores forcibly closed error, probably caused by firewall
                        if (e.InnerException != null && ((WebException)e.InnerException).Status == WebExceptionStatus.ConnectFailure)
                            throw new Exception("Unable to connect to RFNSA");
                    }
                    else
                        throw new Exception(e.Message);
                }
            } while( ( jsonResponse == "" ) && ( retryCount <= 5 ));
            
            // A body that is still empty after the sixth attempt is returned as "".
            return jsonResponse;
        }

        /// <summary>
        /// Sends the PDF as a multipart PUT: the file goes under "file" with its own file name,
        /// next to the template_version, rfmap_version, nad_version and comment text parts. It
        /// returns the response body.
        /// </summary>
        public string UploadRFIReport(string APIKey, string APISecret, string URL, string PDFFilename, 
                                      string TemplateVersion, string RFMapVersion, string NADVersion, string Comment)
        {
            String sFileName = System.IO.Path.GetFileName(PDFFilename);
            
            //register multipart form
            MultipartFormDataContent content = new MultipartFormDataContent();

            //add files into multipart form
            content.Add(new StreamContent(File.OpenRead(PDFFilename)), "file", sFileName);

            //add other parameters
            content.Add(new StringContent(TemplateVersion), "template_version");
            // Each version and the comment go as separate text parts; a null string would make the
            // StringContent constructor throw.
            content.Add(new StringContent(RFMapVersion), "rfmap_version");
            content.Add(new StringContent(NADVersion), "nad_version");
            content.Add(new StringContent(Comment), "comment");

            //return result
            try
            {
                // DoHttpRequestAsync runs on the thread pool, and GetResult blocks until it
                // finishes, so the method returns its result synchronously.
                var response = Task.Run(() => DoHttpRequestAsync(APIKey, APISecret, HttpMethod.Put, URL, content)).GetAwaiter();
            
                return response.GetResult();
            }
            catch (System.Exception e)
            {
                // Only the message of the exception is kept; its type and stack trace are not
                // passed on.
                throw new Exception(e.Message);
            }
        }

        public string RFNSAAPILogin(string APIKey, string APISecret, string URL)
        {
            try
            {
                // The login is a signed POST with no body, and it returns the response text; an
                // empty string means every attempt got an empty body.
                var response = Task.Run(() => DoHttpRequestAsync(APIKey, APISecret, HttpMethod.Post, URL, null)).GetAwaiter();

                return response.GetResult();
            }
            catch(System.Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        #endregion
    }
}
