/*
 * Stand-in for the maker's common library (Managed.Common), which no registry serves: renders the
 * logging call site as Class.Method.
 */
using NLog.LayoutRenderers;

namespace Managed.Common.Logging
{
    public class StackLayoutRenderer : CallSiteLayoutRenderer
    {
        public StackLayoutRenderer()
        {
            IncludeNamespace = false;
        }
    }
}
