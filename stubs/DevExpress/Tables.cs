// Stand-in for the tables, pictures and hyperlinks of DevExpress.XtraRichEdit.API.Native (DevExpress is not served), with
// only the members that RF-Map.NET calls. Table, row and cell properties stay the OpenXml elements as read, edited in place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DevExpress.XtraRichEdit.API.Native
{
    /// <summary>The tables of a document</summary>
    public class TableCollection
    {
        internal readonly List<Table> List = new List<Table>();

        public TableCell GetTableCell(DocumentPosition position) => position.At.Cell;

        internal void Read(SubDocument doc, W.Table t, OpenXmlPart part)
        {
            var table = new Table(doc, t.GetFirstChild<W.TableProperties>()?.CloneNode(true) as W.TableProperties ?? new W.TableProperties(), t.GetFirstChild<W.TableGrid>());
            foreach(W.TableRow tr in t.Elements<W.TableRow>())
            {
                var row = new TableRow(table, tr.TableRowProperties);
                foreach(W.TableCell tc in tr.Elements<W.TableCell>())
                {
                    var cell = new TableCell(row, tc.TableCellProperties);
                    doc.ReadBlocks(tc, cell, part);
                    cell.EndMark = doc.Cells.Last();
                    row.Cells.Add(cell);
                }
                table.Rows.Add(row);
            }
            List.Add(table);
        }
    }

    /// <summary>A table: its rows of cells, laid out in the document's cells row by row</summary>
    public class Table
    {
        internal readonly SubDocument Doc;
        readonly W.TableProperties Properties;
        readonly OpenXmlElement Grid;

        internal Table(SubDocument doc, W.TableProperties properties, OpenXmlElement grid)
        {
            Doc = doc;
            Properties = properties;
            Grid = grid ?? new W.TableGrid();
            Rows = new TableRowCollection(this);
        }

        public TableRowCollection Rows { get; }

        public TableCell Cell(int row, int column) => Rows[row].Cells[column];

        public float TableCellSpacing
        {
            get => Doc.Owner.FromTwips(float.Parse(Properties.TableCellSpacing?.Width?.Value ?? "0", CultureInfo.InvariantCulture));
            set => Properties.TableCellSpacing = new W.TableCellSpacing { Width = Math.Round(Doc.Owner.ToTwips(value)).ToString(CultureInfo.InvariantCulture), Type = W.TableWidthUnitValues.Dxa };
        }

        internal W.Table Write(OpenXmlPart part)
        {
            var t = new W.Table(Properties.CloneNode(true), Grid.CloneNode(true));
            foreach(TableRow row in Rows)
            {
                var tr = new W.TableRow(row.Properties.CloneNode(true));
                foreach(TableCell cell in row.Cells)
                    tr.AppendChild(new W.TableCell(cell.Properties.CloneNode(true))).Append(Doc.Write(cell.First(), Doc.Index(cell.EndMark) + 1, cell, part));
                t.AppendChild(tr);
            }
            return t;
        }
    }

    /// <summary>The rows of a table</summary>
    public class TableRowCollection : List<TableRow>
    {
        readonly Table Table;

        internal TableRowCollection(Table table)
        {
            Table = table;
        }

        /// <summary>Adds a last row with as many empty cells as the last row, formatted as it</summary>
        public TableRow Append()
        {
            TableRow Last = this.Last();
            var row = new TableRow(Table, Last.Properties);
            int At = Table.Doc.Index(Last.Cells.Last().EndMark) + 1;
            foreach(TableCell c in Last.Cells)
            {
                var cell = new TableCell(row, c.Properties);
                cell.EndMark = c.EndMark.Copy(Kind.Paragraph);
                cell.EndMark.Cell = cell;
                Table.Doc.Cells.Insert(At++, cell.EndMark);
                row.Cells.Add(cell);
            }
            Add(row);
            return row;
        }
    }

    public enum HeightType { Auto, AtLeast, Exact }

    /// <summary>A table row; its height is in the document's unit</summary>
    public class TableRow
    {
        static readonly W.HeightRuleValues[] Rules = { W.HeightRuleValues.Auto, W.HeightRuleValues.AtLeast, W.HeightRuleValues.Exact };
        internal readonly W.TableRowProperties Properties;

        internal TableRow(Table table, W.TableRowProperties properties)
        {
            Table = table;
            Properties = properties?.CloneNode(true) as W.TableRowProperties ?? new W.TableRowProperties();
        }

        internal Table Table { get; }
        public List<TableCell> Cells { get; } = new List<TableCell>();
        public int Index => Table.Rows.IndexOf(this);

        /// <summary>The row's height element, added when a setter first needs it</summary>
        W.TableRowHeight RowHeight => Properties.GetFirstChild<W.TableRowHeight>() ?? Properties.AppendChild(new W.TableRowHeight { Val = 0 });

        public HeightType HeightType
        {
            get => (HeightType)Math.Max(0, Array.IndexOf(Rules, Properties.GetFirstChild<W.TableRowHeight>()?.HeightType?.Value ?? W.HeightRuleValues.AtLeast));
            set => RowHeight.HeightType = Rules[(int)value];
        }

        public float Height
        {
            get => Table.Doc.Owner.FromTwips(Properties.GetFirstChild<W.TableRowHeight>()?.Val?.Value ?? 0);
            set => RowHeight.Val = (uint)Math.Round(Table.Doc.Owner.ToTwips(value));
        }
    }

    /// <summary>A table cell: its content is the document's cells that point to it, up to its last paragraph end</summary>
    public class TableCell
    {
        internal readonly W.TableCellProperties Properties;
        internal Character EndMark;

        internal TableCell(TableRow row, W.TableCellProperties properties)
        {
            Row = row;
            Properties = properties?.CloneNode(true) as W.TableCellProperties ?? new W.TableCellProperties();
        }

        public TableRow Row { get; }
        public Table Table => Row.Table;
        public int Index => Row.Cells.IndexOf(this);
        public DocumentRange Range => new DocumentRange(Table.Doc, Table.Doc.Cells[First()], EndMark);

        public Color BackgroundColor
        {
            get => SubDocument.ToColor(Properties.Shading?.Fill) ?? Color.Empty;
            set => Properties.Shading = value.A == 0 ? null : new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = SubDocument.ToHex(value) };
        }

        /// <summary>
        /// Only a width given in twips is read here, converted to the document's unit. An auto or
        /// percentage width gives 0, and there is no setter. In DevExpress, by contrast,
        /// PreferredWidth can also be set and is paired with a PreferredWidthType that says how to
        /// read it.
        /// </summary>
        public float PreferredWidth => Properties.TableCellWidth?.Type?.Value == W.TableWidthUnitValues.Dxa ?
            Table.Doc.Owner.FromTwips(float.Parse(Properties.TableCellWidth.Width, CultureInfo.InvariantCulture)) : 0;

        internal int First()
        {
            int Start = Table.Doc.Index(EndMark);
            while(Start > 0 && Table.Doc.Cells[Start - 1].Cell == this)
                Start--;
            return Start;
        }
    }

    /// <summary>The pictures of a document</summary>
    public class DocumentImageCollection
    {
        /// <summary>Inserts the picture before the position, at 96 dots an inch</summary>
        public DocumentImage Insert(DocumentPosition position, DocumentImageSource source)
        {
            Document Owner = position.Doc.Owner;
            var image = new DocumentImage { Owner = Owner, Bytes = source.Bytes };
            using(Image Picture = Image.FromStream(new MemoryStream(source.Bytes)))
            {
                image.Png = Picture.RawFormat.Equals(ImageFormat.Png);
                image.Size = new SizeF(Owner.FromTwips(Picture.Width * 15), Owner.FromTwips(Picture.Height * 15));
            }
            Character c = position.At.Copy(Kind.Picture);
            c.Image = image;
            position.Doc.Cells.Insert(position.Doc.Index(position.At), c);
            return image;
        }
    }

    /// <summary>The bytes of a PNG or JPEG picture</summary>
    public class DocumentImageSource
    {
        internal byte[] Bytes;

        public static DocumentImageSource FromStream(Stream stream)
        {
            var Copy = new MemoryStream();
            stream.CopyTo(Copy);
            return new DocumentImageSource { Bytes = Copy.ToArray() };
        }
    }

    /// <summary>A picture in a document; its size is in the document's unit</summary>
    public class DocumentImage
    {
        internal Document Owner;
        internal byte[] Bytes;
        internal bool Png;

        public SizeF Size { get; set; }

        internal W.Drawing Write(OpenXmlPart part, int id)
        {
            ImagePart Image = part.AddNewPart<ImagePart>(Png ? "image/png" : "image/jpeg", null);
            Image.FeedData(new MemoryStream(Bytes));
            long Width = (long)(Owner.ToTwips(Size.Width) * 635), Height = (long)(Owner.ToTwips(Size.Height) * 635);
            return new W.Drawing($@"<w:drawing xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""
 xmlns:wp=""http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"" xmlns:a=""http://schemas.openxmlformats.org/drawingml/2006/main""
 xmlns:pic=""http://schemas.openxmlformats.org/drawingml/2006/picture"" xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships"">
<wp:inline><wp:extent cx=""{Width}"" cy=""{Height}""/><wp:docPr id=""{id + 1}"" name=""Picture {id + 1}""/><a:graphic><a:graphicData uri=""http://schemas.openxmlformats.org/drawingml/2006/picture"">
<pic:pic><pic:nvPicPr><pic:cNvPr id=""0"" name=""Picture""/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=""{part.GetIdOfPart(Image)}""/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>
<pic:spPr><a:xfrm><a:off x=""0"" y=""0""/><a:ext cx=""{Width}"" cy=""{Height}""/></a:xfrm><a:prstGeom prst=""rect""/></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>");
        }
    }

    /// <summary>The hyperlinks of a document</summary>
    public class HyperlinkCollection
    {
        public Hyperlink Create(DocumentRange range)
        {
            var link = new Hyperlink();
            foreach(Character c in SubDocument.Span(range))
                c.Link = link;
            return link;
        }
    }

    /// <summary>A hyperlink over a range of text</summary>
    public class Hyperlink
    {
        public string NavigateUri { get; set; }
    }
}
