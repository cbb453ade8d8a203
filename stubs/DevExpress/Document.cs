// Stand-in for DevExpress.XtraRichEdit.API.Native (DevExpress is not served), with only the members that RF-Map.NET
// calls. A document is one list of character cells, read from and saved to .docx/.dotx with the DocumentFormat.OpenXml
// package; a position is a reference to a cell, so it stays with its character through edits. Deleted cells stay in the
// list, marked. Fields keep their result as read: Update() computes no field codes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DevExpress.Office;
using DevExpress.XtraRichEdit.API.Native.Implementation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DevExpress.XtraRichEdit.API.Native
{
    enum Kind { Text, Paragraph, Begin, Separator, End, Picture, Inline, Object, Block }

    /// <summary>One character cell: a character, or a paragraph end, a field mark, a picture or an element kept as read</summary>
    class Character
    {
        public char Char;
        public Kind Kind;
        public bool Deleted;
        public float? FontSize;
        public string FontName;
        public Color? ForeColor;
        public bool? Bold, Italic;
        public W.RunProperties RunProperties;
        public OpenXmlElement Element;
        public TableCell Cell;
        public Hyperlink Link;
        public DocumentImage Image;

        public Character Copy(Kind kind, char ch = '\0')
        {
            var c = (Character)MemberwiseClone();
            c.Kind = kind;
            c.Char = ch;
            c.Deleted = false;
            return c;
        }

        public Character With(OpenXmlElement element)
        {
            Element = element;
            return this;
        }

        public Character Format(OpenXmlElement rPr)
        {
            FontSize = rPr?.GetFirstChild<W.FontSize>() is W.FontSize s ? float.Parse(s.Val, CultureInfo.InvariantCulture) / 2 : (float?)null;
            FontName = rPr?.GetFirstChild<W.RunFonts>()?.Ascii;
            ForeColor = SubDocument.ToColor(rPr?.GetFirstChild<W.Color>()?.Val);
            Bold = rPr?.GetFirstChild<W.Bold>() is W.Bold b ? b.Val?.Value ?? true : (bool?)null;
            Italic = rPr?.GetFirstChild<W.Italic>() is W.Italic i ? i.Val?.Value ?? true : (bool?)null;
            return this;
        }

        public W.RunProperties WriteFormat()
        {
            var r = (W.RunProperties)RunProperties?.CloneNode(true) ?? new W.RunProperties();
            if(FontName != r.RunFonts?.Ascii)
                r.RunFonts = FontName == null ? null : new W.RunFonts { Ascii = FontName, HighAnsi = FontName, ComplexScript = FontName };
            r.Bold = Bold == null ? null : new W.Bold { Val = Bold.Value };
            r.Italic = Italic == null ? null : new W.Italic { Val = Italic.Value };
            r.Color = ForeColor == null ? null : new W.Color { Val = SubDocument.ToHex(ForeColor.Value) };
            r.FontSize = FontSize == null ? null : new W.FontSize { Val = Math.Round(FontSize.Value * 2).ToString(CultureInfo.InvariantCulture) };
            return r;
        }

        public bool SameRun(Character c) => c.RunProperties == RunProperties && c.FontSize == FontSize && c.FontName == FontName &&
            c.ForeColor == ForeColor && c.Bold == Bold && c.Italic == Italic;
    }

    /// <summary>The body or a footer of a document</summary>
    public class SubDocument
    {
        internal readonly List<Character> Cells = new List<Character>();
        internal readonly List<NativeField> FieldList = new List<NativeField>();
        internal Document Owner;
        internal string PartId;
        Stack<NativeField> Open;

        internal SubDocument(Document owner)
        {
            Owner = owner ?? (Document)this;
        }

        public IEnumerable<Field> Fields => FieldList;
        public TableCollection Tables { get; } = new TableCollection();
        public DocumentImageCollection Images { get; } = new DocumentImageCollection();
        public HyperlinkCollection Hyperlinks { get; } = new HyperlinkCollection();

        /// <summary>All the content but the last paragraph end, which stays</summary>
        public DocumentRange Range => new DocumentRange(this, Cells[0], Cells.Last());

        internal int Index(Character c) => Cells.IndexOf(c);

        internal int Offset(Character c)
        {
            int Count = 0;
            foreach(Character x in Cells)
            {
                if(x == c)
                    break;
                if(!x.Deleted)
                    Count++;
            }
            return Count;
        }

        internal IEnumerable<Character> Span(Character start, Character end) => Cells.Skip(Index(start)).Take(Math.Max(0, Index(end) - Index(start)));

        internal static IEnumerable<Character> Span(DocumentRange range) => range.Start.Doc.Span(range.Start.At, range.End.At);

        public DocumentPosition CreatePosition(int position) => new DocumentPosition(this, Cells.Where(c => !c.Deleted).ElementAtOrDefault(position) ?? Cells.Last());

        public DocumentRange CreateRange(int start, int length) => new DocumentRange(this, CreatePosition(start).At, CreatePosition(start + length).At);

        public DocumentRange CreateRange(DocumentPosition start, int length) => start.Doc.CreateRange(start.ToInt(), length);

        public string GetText(DocumentRange range) =>
            string.Concat(Span(range).Where(c => !c.Deleted).Select(c => c.Kind == Kind.Text ? c.Char.ToString() : c.Kind == Kind.Paragraph ? "\r\n" : ""));

        /// <summary>Inserts the text before the position, formatted as the character there; returns the new text's range</summary>
        public DocumentRange InsertText(DocumentPosition position, string text)
        {
            // Carriage returns are dropped and each line feed becomes a text cell that is written
            // back as a line break, so inserted text never starts a new paragraph in this stub;
            // DevExpress instead turns a paragraph separator in the inserted text into a new
            // paragraph.
            List<Character> Added = text.Where(ch => ch != '\r').Select(ch => position.At.Copy(Kind.Text, ch)).ToList();
            position.Doc.Cells.InsertRange(position.Doc.Index(position.At), Added);
            return new DocumentRange(position.Doc, Added.FirstOrDefault() ?? position.At, position.At);
        }

        /// <summary>Deletes the range; a field that loses a mark loses its code and marks too, and a table goes only whole</summary>
        public void Delete(DocumentRange range)
        {
            SubDocument doc = range.Start.Doc;
            foreach(Character c in Span(range))
                c.Deleted = true;

            NativeField Broken;
            while((Broken = doc.FieldList.FirstOrDefault(f => f.Begin.Deleted || f.Separator.Deleted || f.End.Deleted)) != null)
            {
                foreach(Character c in doc.Span(Broken.Begin, Broken.Separator).Concat(new[] { Broken.Separator, Broken.End }))
                    c.Deleted = true;
                Broken.IsValid = false;
                doc.FieldList.Remove(Broken);
            }

            foreach(Table table in doc.Tables.List)
            {
                List<Character> Ends = table.Rows.SelectMany(r => r.Cells).Select(c => c.EndMark).ToList();
                if(!Ends.All(c => c.Deleted))
                    Ends.ForEach(c => c.Deleted = false);
            }
        }

        public void Replace(DocumentRange range, string text)
        {
            InsertText(range.Start, text);
            Delete(range);
        }

        public CharacterProperties BeginUpdateCharacters(DocumentRange range) =>
            new CharacterProperties(Span(range).Where(c => !c.Deleted).ToList(), range.Start.At);

        public void EndUpdateCharacters(CharacterProperties properties)
        {
        }

        internal static Color? ToColor(string hex) => hex == null || hex == "auto" ? (Color?)null : Color.FromArgb(255, Color.FromArgb(int.Parse(hex, NumberStyles.HexNumber)));

        internal static string ToHex(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";

        internal void Read(OpenXmlElement root, OpenXmlPart part)
        {
            Cells.Clear();
            FieldList.Clear();
            Tables.List.Clear();
            Open = new Stack<NativeField>();
            ReadBlocks(root, null, part);
            if(Cells.Count == 0 || Cells.Last().Kind != Kind.Paragraph || Cells.Last().Cell != null)
                Cells.Add(new Character { Kind = Kind.Paragraph });
        }

        internal void ReadBlocks(OpenXmlElement parent, TableCell cell, OpenXmlPart part)
        {
            foreach(OpenXmlElement e in parent.ChildElements)
            {
                if(e is W.Paragraph p)
                {
                    ReadInline(p, cell, null, part);
                    Cells.Add(new Character { Kind = Kind.Paragraph, Cell = cell, Element = p.ParagraphProperties }.Format(p.ParagraphProperties?.ParagraphMarkRunProperties));
                }
                else if(e is W.Table t && cell == null)
                    Tables.Read(this, t, part);
                else if(!(e is W.SectionProperties || e is W.TableCellProperties))
                    Cells.Add(new Character { Kind = Kind.Block, Cell = cell, Element = e });
            }
        }

        void ReadInline(OpenXmlElement parent, TableCell cell, Hyperlink link, OpenXmlPart part)
        {
            foreach(OpenXmlElement e in parent.ChildElements)
            {
                Character Run = new Character { Cell = cell, Link = link };
                if(e is W.Run r)
                {
                    Run.RunProperties = r.RunProperties;
                    Run.Format(r.RunProperties);
                    foreach(OpenXmlElement x in r.ChildElements)
                    {
                        if(x is W.Text || x is W.FieldCode)
                            Cells.AddRange(x.InnerText.Select(ch => Run.Copy(Kind.Text, ch)));
                        else if(x is W.FieldChar fc)
                            Mark(Run, fc.FieldCharType.Value == W.FieldCharValues.Begin ? Kind.Begin : fc.FieldCharType.Value == W.FieldCharValues.Separate ? Kind.Separator : Kind.End);
                        else if(!(x is W.RunProperties))
                            Cells.Add(Run.Copy(Kind.Object).With(x));
                    }
                }
                else if(e is W.SimpleField f)
                {
                    Run.Format(f.Descendants<W.RunProperties>().FirstOrDefault());
                    Mark(Run, Kind.Begin);
                    Cells.AddRange(f.Instruction.Value.Select(ch => Run.Copy(Kind.Text, ch)));
                    Mark(Run, Kind.Separator);
                    ReadInline(f, cell, link, part);
                    Mark(Run, Kind.End);
                }
                else if(e is W.Hyperlink h && h.Id != null)
                    ReadInline(h, cell, new Hyperlink { NavigateUri = part.HyperlinkRelationships.First(x => x.Id == h.Id).Uri.OriginalString }, part);
                else if(!(e is W.ParagraphProperties))
                    Cells.Add(Run.Copy(Kind.Inline).With(e));
            }
        }

        void Mark(Character run, Kind kind)
        {
            if(kind != Kind.Begin && Open.Count == 0)
                return;
            if(kind == Kind.End && Open.Peek().Separator == null)
                Mark(run, Kind.Separator);
            Character c = run.Copy(kind);
            Cells.Add(c);
            if(kind == Kind.Begin)
            {
                Open.Push(new NativeField(this) { Begin = c });
                FieldList.Add(Open.Peek());
            }
            else if(kind == Kind.Separator)
                Open.Peek().Separator = c;
            else
                Open.Pop().End = c;
        }

        internal void Write(OpenXmlElement root, OpenXmlPart part)
        {
            List<OpenXmlElement> Kept = root.Elements<W.SectionProperties>().ToList<OpenXmlElement>();
            root.RemoveAllChildren();
            root.Append(Write(0, Cells.Count, null, part).Concat(Kept));
        }

        internal List<OpenXmlElement> Write(int from, int to, TableCell owner, OpenXmlPart part)
        {
            var Blocks = new List<OpenXmlElement>();
            var Paragraph = new W.Paragraph();
            OpenXmlElement Target = Paragraph;
            Hyperlink Link = null;
            W.Run Run = null;
            Character Last = null;
            var InCode = new Stack<bool>();

            for(int i = from; i < to; i++)
            {
                Character c = Cells[i];
                if(c.Cell != owner)
                {
                    Table table = c.Cell.Row.Table;
                    if(!table.Rows[0].Cells[0].EndMark.Deleted)
                        Blocks.Add(table.Write(part));
                    i = Index(table.Rows.Last().Cells.Last().EndMark);
                    continue;
                }
                if(c.Deleted)
                    continue;
                if(c.Link != Link)
                {
                    Link = c.Link;
                    Target = Link == null ? (OpenXmlElement)Paragraph : Paragraph.AppendChild(new W.Hyperlink { Id = part.AddHyperlinkRelationship(new Uri(Link.NavigateUri, UriKind.RelativeOrAbsolute), true).Id });
                    Run = null;
                }
                if(c.Kind == Kind.Text)
                {
                    bool Code = InCode.Contains(true);
                    if(Run == null || !c.SameRun(Last))
                        Run = Target.AppendChild(new W.Run(c.WriteFormat()));
                    if(c.Char == '\n')
                        Run.AppendChild(new W.Break());
                    else if(Run.LastChild is OpenXmlLeafTextElement Text && (Text is W.FieldCode) == Code)
                        Text.Text += c.Char;
                    else
                        Run.AppendChild(Code ? (OpenXmlLeafTextElement)new W.FieldCode(c.Char.ToString()) { Space = SpaceProcessingModeValues.Preserve } :
                                                new W.Text(c.Char.ToString()) { Space = SpaceProcessingModeValues.Preserve });
                    Last = c;
                    continue;
                }
                Run = null;
                if(c.Kind == Kind.Paragraph)
                {
                    if(c.Element != null)
                        Paragraph.PrependChild(c.Element.CloneNode(true));
                    Blocks.Add(Paragraph);
                    Target = Paragraph = new W.Paragraph();
                    Link = null;
                }
                else if(c.Kind == Kind.Block)
                    Blocks.Add(c.Element.CloneNode(true));
                else if(c.Kind == Kind.Inline)
                    Target.AppendChild(c.Element.CloneNode(true));
                else if(c.Kind == Kind.Object || c.Kind == Kind.Picture)
                    Target.AppendChild(new W.Run(c.WriteFormat(), c.Kind == Kind.Object ? c.Element.CloneNode(true) : c.Image.Write(part, i)));
                else
                {
                    FollowField(InCode, c.Kind);
                    Target.AppendChild(new W.Run(c.WriteFormat(), new W.FieldChar { FieldCharType = c.Kind == Kind.Begin ? W.FieldCharValues.Begin :
                        c.Kind == Kind.Separator ? W.FieldCharValues.Separate : W.FieldCharValues.End }));
                }
            }
            return Blocks;
        }

        /// <summary>Keeps, for each field mark, whether each open field is in its code (true) or its result</summary>
        static void FollowField(Stack<bool> InCode, Kind mark)
        {
            if(mark == Kind.Begin)
                InCode.Push(true);
            else if(InCode.Count > 0)
                InCode.Pop();
            if(mark == Kind.Separator)
                InCode.Push(false);
        }

        /// <summary>The shown text a paragraph or table row at a time, with the size and weight of its first character</summary>
        internal IEnumerable<(string Text, float? Size, bool Bold)> Paragraphs()
        {
            var Text = new StringBuilder();
            Character First = null;
            var InCode = new Stack<bool>();

            foreach(Character c in Cells.Where(c => !c.Deleted))
            {
                if(c.Kind == Kind.Begin || c.Kind == Kind.Separator || c.Kind == Kind.End)
                    FollowField(InCode, c.Kind);
                else if(c.Kind == Kind.Text && !InCode.Contains(true))
                {
                    First = First ?? c;
                    Text.Append(c.Char);
                }
                else if(c.Kind == Kind.Paragraph && c.Cell != null && c != c.Cell.Row.Cells.Last().EndMark)
                    Text.Append(c == c.Cell.EndMark ? "   " : " ");
                else if(c.Kind == Kind.Paragraph)
                {
                    yield return (Text.ToString(), First?.FontSize ?? Owner.DefaultCharacterProperties.FontSize, First?.Bold ?? false);
                    Text.Clear();
                    First = null;
                }
            }
        }
    }

    /// <summary>A document: its body, sections with their footers, custom properties and default character properties</summary>
    public class Document : SubDocument
    {
        byte[] Package;

        internal Document() : base(null)
        {
        }

        public DocumentUnit Unit { get; set; } = DocumentUnit.Document;
        public CharacterProperties DefaultCharacterProperties { get; private set; }
        public DocumentCustomProperties CustomProperties { get; } = new DocumentCustomProperties();
        public List<Section> Sections { get; } = new List<Section>();

        /// <summary>
        /// Only Millimeter is converted exactly. Any other unit is treated as the Document unit of
        /// 1/300 inch, which is 4.8 twips, whereas DevExpress converts each DocumentUnit it
        /// defines. For example, 10 in Millimeter gives 10 × 1440 / 25.4 ≈ 566.9 twips, but 10 in
        /// Inch gives 48 twips here.
        /// </summary>
        internal float ToTwips(float value) => value * (Unit == DocumentUnit.Millimeter ? 1440 / 25.4f : 4.8f);

        internal float FromTwips(float twips) => twips / ToTwips(1);

        public void LoadDocument(string fileName, DocumentFormat format)
        {
            // DevExpress can load several formats. This stub throws for any format but OpenXml.
            if(format != DocumentFormat.OpenXml)
                throw new NotSupportedException("The DevExpress stand-in reads .docx and .dotx only, not the " + format + " format");

            Package = File.ReadAllBytes(fileName);
            using(WordprocessingDocument Word = WordprocessingDocument.Open(new MemoryStream(Package), false))
            {
                MainDocumentPart Main = Word.MainDocumentPart;
                Read(Main.Document.Body, Main);
                DefaultCharacterProperties = new CharacterProperties(new List<Character>(),
                    new Character().Format(Main.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle));

                CustomProperties.Values.Clear();
                foreach(CustomDocumentProperty Property in Word.CustomFilePropertiesPart?.Properties.Elements<CustomDocumentProperty>() ?? new CustomDocumentProperty[0])
                    CustomProperties.Values[Property.Name] = DocumentCustomProperties.ToValue(Property.FirstChild);

                Sections.Clear();
                foreach(W.SectionProperties Properties in Main.Document.Body.Descendants<W.SectionProperties>())
                {
                    // Only the default footer reference of each section is read. First-page and
                    // even-page footers are not represented, while DevExpress also exposes those
                    // footer types.
                    string Id = Properties.Elements<W.FooterReference>().FirstOrDefault(f => f.Type == null || f.Type.Value == W.HeaderFooterValues.Default)?.Id;
                    var Footer = Id == null ? null : new SubDocument(this) { PartId = Id };
                    Footer?.Read(((FooterPart)Main.GetPartById(Id)).Footer, Main.GetPartById(Id));
                    Sections.Add(new Section { Footer = Footer });
                }
            }
        }

        /// <summary>Saves the body and footers into a copy of the loaded package; a template is saved as a document</summary>
        public void SaveDocument(string fileName, DocumentFormat format)
        {
            if(format != DocumentFormat.OpenXml)
                throw new NotSupportedException("The DevExpress stand-in writes .docx only, not the " + format + " format");

            // Package is set only by LoadDocument, so this stub can save only a document it has
            // loaded, into a copy of that package; DevExpress can also save a document that was
            // never loaded.
            var Stream = new MemoryStream();
            Stream.Write(Package, 0, Package.Length);
            using(WordprocessingDocument Word = WordprocessingDocument.Open(Stream, true))
            {
                if(Word.DocumentType == WordprocessingDocumentType.Template)
                    Word.ChangeDocumentType(WordprocessingDocumentType.Document);
                Write(Word.MainDocumentPart.Document.Body, Word.MainDocumentPart);
                foreach(SubDocument Footer in Sections.Select(s => s.Footer).Where(f => f != null).Distinct())
                {
                    var Part = (FooterPart)Word.MainDocumentPart.GetPartById(Footer.PartId);
                    Footer.Write(Part.Footer, Part);
                }
            }
            File.WriteAllBytes(fileName, Stream.ToArray());
        }
    }

    /// <summary>
    /// DevExpress also defines First, Odd and Even footer types; this stub keeps only Primary.
    /// </summary>
    public enum HeaderFooterType { Primary }

    /// <summary>A section of a document, with its primary footer</summary>
    public class Section
    {
        internal SubDocument Footer;

        /// <summary>
        /// The type argument is ignored: the answer is whether the section has a default footer,
        /// whatever type is asked for.
        /// </summary>
        public bool HasFooter(HeaderFooterType type) => Footer != null;

        /// <summary>
        /// This stub gives null where the section has no default footer, whereas DevExpress creates
        /// the footer in that case.
        /// </summary>
        public SubDocument BeginUpdateFooter() => Footer;

        /// <summary>
        /// Edits are made directly on the SubDocument that BeginUpdateFooter returns, so this stub
        /// has nothing to commit here.
        /// </summary>
        public void EndUpdateFooter(SubDocument footer)
        {
        }
    }

    /// <summary>The custom document properties; a missing name gives null</summary>
    public class DocumentCustomProperties
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public object this[string name] => Values.TryGetValue(name, out object Value) ? Value : null;

        public IEnumerable<string> Names => Values.Keys;

        internal static object ToValue(OpenXmlElement value)
        {
            switch(value.LocalName)
            {
                case "i4":
                case "int":
                    return int.Parse(value.InnerText, CultureInfo.InvariantCulture);
                case "r8":
                    return double.Parse(value.InnerText, CultureInfo.InvariantCulture);
                case "bool":
                    return value.InnerText == "true" || value.InnerText == "1";
                default:
                    return value.InnerText;
            }
        }
    }

    /// <summary>A place in a document that stays with the character that it was made at</summary>
    public class DocumentPosition
    {
        internal readonly SubDocument Doc;
        internal readonly Character At;

        internal DocumentPosition(SubDocument doc, Character at)
        {
            Doc = doc;
            At = at;
        }

        public int ToInt() => Doc.Offset(At);
    }

    /// <summary>The content from Start up to End</summary>
    public class DocumentRange
    {
        internal DocumentRange(SubDocument doc, Character start, Character end)
        {
            Start = new DocumentPosition(doc, start);
            End = new DocumentPosition(doc, end);
        }

        public DocumentPosition Start { get; }
        public DocumentPosition End { get; }
        public int Length => End.ToInt() - Start.ToInt();

        public SubDocument BeginUpdateDocument() => Start.Doc;

        /// <summary>
        /// Edits made through the range's SubDocument take effect at once, so this stub has nothing
        /// to commit here.
        /// </summary>
        public void EndUpdateDocument(SubDocument document)
        {
        }
    }

    /// <summary>A field: its begin mark, code, separator, result and end mark</summary>
    public class Field
    {
        internal readonly SubDocument Doc;
        internal Character Begin, Separator, End;

        internal Field(SubDocument doc)
        {
            Doc = doc;
        }

        Character Next(Character c) => Doc.Cells[Doc.Index(c) + 1];

        public DocumentRange Range => new DocumentRange(Doc, Begin, Next(End));
        public DocumentRange CodeRange => new DocumentRange(Doc, Next(Begin), Separator);
        public DocumentRange ResultRange => new DocumentRange(Doc, Next(Separator), End);

        /// <summary>Keeps the result as read: the stand-in computes no field codes</summary>
        public void Update()
        {
        }
    }

    /// <summary>
    /// The character properties of a range: a getter gives the value common to the range's text, null where it mixes
    /// values; a setter applies to the whole range
    /// </summary>
    public class CharacterProperties
    {
        readonly List<Character> Cells;
        float? fontSize;
        string fontName;
        Color? foreColor;
        bool? bold, italic;

        internal CharacterProperties(List<Character> cells, Character at)
        {
            Cells = cells;
            List<Character> Text = cells.Where(c => c.Kind == Kind.Text).DefaultIfEmpty(cells.FirstOrDefault() ?? at).ToList();
            fontSize = Common(Text, c => c.FontSize);
            fontName = Common(Text, c => c.FontName);
            foreColor = Common(Text, c => c.ForeColor);
            bold = Common(Text, c => c.Bold);
            italic = Common(Text, c => c.Italic);
        }

        static T Common<T>(List<Character> cells, Func<Character, T> value) => cells.Select(value).Distinct().Count() == 1 ? value(cells[0]) : default(T);

        public float? FontSize { get => fontSize; set { fontSize = value; Cells.ForEach(c => c.FontSize = value); } }
        public string FontName { get => fontName; set { fontName = value; Cells.ForEach(c => c.FontName = value); } }
        /// <summary>
        /// The colour is stored under its ARGB value, so a named colour is kept only as its plain
        /// colour value.
        /// </summary>
        public Color? ForeColor { get => foreColor; set { foreColor = value?.ToArgb() is int v ? Color.FromArgb(v) : (Color?)null; Cells.ForEach(c => c.ForeColor = foreColor); } }
        public bool? Bold { get => bold; set { bold = value; Cells.ForEach(c => c.Bold = value); } }
        public bool? Italic { get => italic; set { italic = value; Cells.ForEach(c => c.Italic = value); } }
    }
}

namespace DevExpress.XtraRichEdit.API.Native.Implementation
{
    /// <summary>A field of the document; IsValid is false once it is deleted</summary>
    public class NativeField : Field
    {
        internal NativeField(SubDocument doc) : base(doc)
        {
        }

        public bool IsValid { get; internal set; } = true;
    }
}
