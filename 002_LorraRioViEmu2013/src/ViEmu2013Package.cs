/*
 * Registers a Visual Studio package that loads automatically when no solution is open. Its
 * Initialize runs the base setup, then initializes the shared hub with the application's registry
 * root, then builds the menu through the menu command service.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace LorraRio.ViEmu2013
{
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "3.2", IconResourceID = 400)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution)]
    [Guid(GuidList.guidViEmu2013PkgString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    public sealed class ViEmu2013Package : Package
    {
        public ViEmu2013Package()
        {
        }

        #region Package Members
        protected override void Initialize()
        {
            base.Initialize();
            VSHub.Hub.Get().Initialize(ApplicationRegistryRoot);

            OleMenuCommandService mcs = GetService(typeof(System.ComponentModel.Design.IMenuCommandService)) as OleMenuCommandService;
            // If the service is unavailable, no menu is created, but the hub stays initialized.
            if (mcs != null)
                VSHub.ViEmuMenu.CreateMenu(mcs);
        }
        #endregion

    }
}
