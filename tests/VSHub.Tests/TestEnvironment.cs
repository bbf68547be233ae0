using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.Win32;
using NGBridge;
using VSHub;
using VSStandIns;
using Xunit;

// The core is one process-wide Hub with registry-backed state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the core the way a package does, on a user registry with no record of an earlier run.
/// </summary>
static class TestEnvironment
{
    public const string ms_strAppRoot = @"Software\VSHubTests\AppRoot";

    /// <summary>
    /// A first start: no product key and an application root without packages.
    /// </summary>
    public static void FirstStart()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\ViEmu", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\VSHubTests", false);
        Hub.Get().Initialize(Registry.CurrentUser.CreateSubKey(ms_strAppRoot));
    }

    /// <summary>
    /// The licence steps of ViEmuProt.InitializeLicenseStuff, which Mono cannot run (its error
    /// path names a WPF message box): on a first start they begin the trial.
    /// </summary>
    public static void RunLicenceSteps()
    {
        ProductData qProduct = Hub.Get().GetProductData();
        LicenseData.ShortNameForNewKey = qProduct.ShortName();
        LicenseData.FullNameForNewKey = qProduct.FullName();
        Module1.vep_WriteTrialPeriodControlItemsIfFirstTime(qProduct);
        if (!Module1.vep_CheckRegistered())
        {
            Module1.ark(qProduct);
        }
    }

    /// <summary>
    /// A view of a stand-in text buffer, without the WPF parts (caret, key processor).
    /// </summary>
    public static ViEmuView MakeView(string _strText, EditorOptionsStandIn _qOptions = null)
    {
        TextBufferStandIn qTextBuffer = new TextBufferStandIn(_strText);
        ViEmuBuffer qBuffer = ViEmuBuffer.FromTextBuffer(qTextBuffer);
        qBuffer.GetClassifiers().Add(new ViEmuClassifier(qTextBuffer, new ClassificationRegistryStandIn()));
        ViEmuView qView = new ViEmuView(qBuffer, null, null);
        qView.Initialize(_qOptions ?? new EditorOptionsStandIn());
        return qView;
    }

    public static string Text(ViEmuView _qView)
    {
        return _qView.Buffer.VsBuffer.CurrentSnapshot.GetText();
    }

    /// <summary>
    /// What the view's classifier reports over the whole text, as "type:text".
    /// </summary>
    public static string[] Classified(ViEmuView _qView)
    {
        ITextSnapshot qSnapshot = _qView.Buffer.VsBuffer.CurrentSnapshot;
        return _qView.Buffer.GetClassifiers()[0].GetClassificationSpans(new SnapshotSpan(qSnapshot, 0, qSnapshot.Length))
            .Select(s => s.ClassificationType.Classification + ":" + s.Span.GetText()).ToArray();
    }
}
