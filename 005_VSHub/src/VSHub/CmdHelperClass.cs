/*
 * Declares a public class whose only member is an empty parameterless constructor, so creating an
 * instance sets up no state.
 */
using System.Windows;

using VSHub;

using nglib;
using NGBridge;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Operations;

namespace VSHub
{
    public class CmdHelperClass
    {
        public CmdHelperClass()
        {
        }
    }
}
