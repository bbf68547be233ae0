/*
 * Registers a Visual Studio package that loads automatically. On initialization it first
 * initializes the shared hub with the application registry root. It then creates the menu if a
 * command service is available.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Design;
using VSHub;

namespace LorraRio.ViEmu
{
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "3.9.3", IconResourceID = 400)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}")]
    [Guid(GuidList.guidViEmuPkgString)]
    public sealed class ViEmuPackage : Package
    {
        public ViEmuPackage()
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            VSHub.Hub.Get().Initialize(this.ApplicationRegistryRoot);

            // The as cast yields null when the service is missing or of another type, so in either
            // case the menu is skipped without an error.
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (null != mcs)
            {
                ViEmuMenu.CreateMenu(mcs);
            }
        }
    }
}
