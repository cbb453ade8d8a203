using System.Windows;
using DevExpress.Xpf.RichEdit;

namespace RF_Map2.NET
{
    /// <summary>
    /// The report editor window: the rich text editor dxRichEditor for a report or a template
    /// </summary>
    public class ReportEditor : Window
    {
        internal RichEditControl dxRichEditor = new RichEditControl();

        /// <summary>
        /// Creates the window with the editor as its content
        /// </summary>
        public ReportEditor()
        {
            Content = dxRichEditor;
        }
    }
}
