using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VSHub;

namespace LorraRio.ViEmu2013
{
    /// <summary>
    /// Background loading with the NoSolution auto-load lets the package start without blocking the
    /// environment at launch.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, 
        AllowsBackgroundLoading = true)]
    // This attribute is used to register the information needed to show this package
    // in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "3.10.0", IconResourceID = 400)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(Microsoft.VisualStudio.Shell.Interop.UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(GuidList.guidViEmu2013PkgString)]
    public sealed class ViEmu2013Package : AsyncPackage
    {
        public ViEmu2013Package()
        {
        }

        /// <summary>
        /// Waits for the main thread and the automation service before anything touches the shell
        /// or the shared core.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, the current thread may be a background thread at this point. Do any initialization that requires the UI thread after switching to the UI thread.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // The result is discarded; awaiting it only ensures the service exists before the core
            // starts.
            await GetServiceAsync(typeof(EnvDTE.DTE));
            ViEmuInitialize();
        }

        private void ViEmuInitialize()
        { 
            // Runs the synchronous base initialization on the main thread after the asynchronous
            // waits.
            base.Initialize();
            // The shared core is keyed to this environment's registry root, so settings stay per
            // environment.
            Hub.Get().Initialize(ApplicationRegistryRoot);
            OleMenuCommandService service = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Without a menu command service the core still runs, only its menu commands are not
            // added.
            if (null != service)
            {
                ViEmuMenu.CreateMenu(service);
            }
        }
    }
}
