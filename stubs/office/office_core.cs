// Stand-in for Office's shared interop types (Microsoft.Office.Core) used by the ribbon.

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        dynamic Context { get; }
    }
}
