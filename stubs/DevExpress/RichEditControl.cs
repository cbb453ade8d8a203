// Stand-in for DevExpress.Xpf.RichEdit and DevExpress.Xpf.Bars (WPF; DevExpress is not served). It is not an editor: a
// plain WPF control that loads the document through the stand-in's reader and, once loaded, shows the merge field list
// (raising CustomizeMergeFields when a mail merge data source is set) beside the document's text. Zoom and ribbon
// actions are kept, not applied. WPF does not run on Mono: this compiles and is followed through the code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace DevExpress.Xpf.Bars
{
    /// <summary>A ribbon action that sets a property of a ribbon element</summary>
    public class UpdateAction
    {
        public string ElementName { get; set; }
        public string PropertyName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>A ribbon action that removes a ribbon element</summary>
    public class RemoveAction
    {
        public string ElementName { get; set; }
    }
}

namespace DevExpress.Xpf.RichEdit
{
    /// <summary>The rich text editor control</summary>
    public class RichEditControl : ContentControl
    {
        readonly Document Document = new Document();

        public RichEditControl()
        {
            Loaded += delegate
            {
                var Args = new CustomizeMergeFieldsEventArgs { MergeFieldsNames = new MergeFieldName[0] };
                if(MailMergeOptions.DataSource != null)
                    CustomizeMergeFields?.Invoke(this, Args);

                var List = new ListBox { ItemsSource = Args.MergeFieldsNames.Select(n => n.DisplayName).ToList() };
                DockPanel.SetDock(List, Dock.Left);
                Content = new DockPanel { Children = { List, new TextBox { Text = Document.GetText(Document.Range), IsReadOnly = true } } };
            };
        }

        public MailMergeOptions MailMergeOptions { get; } = new MailMergeOptions();
        public RichEditView ActiveView { get; } = new RichEditView();
        public List<object> RibbonActions { get; } = new List<object>();

        public event EventHandler<CustomizeMergeFieldsEventArgs> CustomizeMergeFields;

        public void LoadDocument(string fileName, XtraRichEdit.DocumentFormat format) => Document.LoadDocument(fileName, format);
    }

    /// <summary>The mail merge settings: the data source whose fields the editor lists</summary>
    public class MailMergeOptions
    {
        public object DataSource { get; set; }
    }

    /// <summary>The editor's view</summary>
    public class RichEditView
    {
        public float ZoomFactor { get; set; } = 1;
    }
}
