using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace LorraRio.ViEmu2013
{
    /// <summary>
    /// Managed resources only, so the "#110" and "#112" About-box strings resolve from this
    /// assembly.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "3.7.8", IconResourceID = 400)]
    // This attribute is used to register the informations needed to show the this package in the Help/About dialog of Visual Studio. 
    // This attribute is needed to let the shell know that this package exposes some menus. 
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}")]
    [Guid(GuidList.guidViEmu2013PkgString)]
    public sealed class ViEmu2013Package : Package
    {        
        public ViEmu2013Package()
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Runs after base.Initialize so package services are ready, and before menu creation
            // so the hub is set up with the IDE's registry root first.
            VSHub.Hub.Get().Initialize(ApplicationRegistryRoot);

            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            // The service can be absent or of another type; menus are then skipped rather than
            // failing package load.
            if (null != mcs)
            {
                VSHub.ViEmuMenu.CreateMenu(mcs);
            }
        }
    }
}
