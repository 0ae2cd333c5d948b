// Stand-in for the VSTO runtime's factory object that the loader hands to an add-in.

using System;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;

namespace outlook_stub
{
    public class factory : Microsoft.Office.Tools.Outlook.Factory
    {
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider service_provider, IHostItemProvider host_item_provider, string primary_cookie, string identifier, object container_component)
        {
            return new CustomTaskPaneCollection();
        }

        public RibbonFactory GetRibbonFactory()
        {
            return new RibbonFactory();
        }
    }
}
