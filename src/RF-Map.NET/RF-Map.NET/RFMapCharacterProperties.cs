using System.Drawing;
using DevExpress.XtraRichEdit.API.Native;

namespace RF_Map2.NET
{
    /// <summary>
    /// A copy of the character properties of a document range, kept while the range is replaced
    /// </summary>
    class RFMapCharacterProperties
    {
        public float? FontSize { get; set; }
        public string FontName { get; set; }
        public Color? ForeColor { get; set; }
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }

        public RFMapCharacterProperties(CharacterProperties Properties)
        {
            FontSize = Properties.FontSize;
            FontName = Properties.FontName;
            ForeColor = Properties.ForeColor;
            Bold = Properties.Bold;
            Italic = Properties.Italic;
        }
    }
}
