using System.Runtime.InteropServices;

namespace RF_Map2.NET
{
    /// <summary>
    /// A report field that RF-Map hands in: its merge field name, its value and its FieldType
    /// </summary>
    [ComVisible(true)]
    [GuidAttribute("7FEA65C1-FFCB-4112-9ADB-9B84C970BA37")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRFMapReportField
    {
        string Name { get; set; }
        string Value { get; set; }
        int FieldType { get; set; }
    }
}
