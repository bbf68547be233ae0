using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using nglib;
using nglib.bx.bz;
using NGBridge;

/// <summary>
/// The engine's native functions and global flags, under the names its callers use.
/// </summary>
internal static class Module1
{
    /// <summary>
    /// Set once Hub.Initialize has run.
    /// </summary>
    public static bool g_HubExists = false;
    /// <summary>
    /// True while the extension is active; the key processor acts only then.
    /// </summary>
    public static bool g_EnableUIHook = false;
    /// <summary>
    /// Stays false: the engine has no abbreviations.
    /// </summary>
    public static bool g_EnableAbbreviations = false;
    /// <summary>
    /// hlsearch ranges go to the view taggers instead of the classifiers (the TextMarkers
    /// preference).
    /// </summary>
    public static bool aaf = false;
    /// <summary>
    /// Set by ark while the trial period that began at the recorded first run is not over.
    /// </summary>
    public static bool g_bTrialRunning = false;

    const int ms_iTrialDays = 30;
    const string ms_strFirstRunValue = "FirstRun";
    const string ms_strDateFormat = "yyyy-MM-dd";

    #region Native memory

    public static unsafe void* @new(uint size)
    {
        IntPtr p = Marshal.AllocHGlobal((int)size);
        byte* pb = (byte*)p;
        for (uint i = 0; i < size; ++i)
        {
            pb[i] = 0;
        }
        return (void*)p;
    }

    public static unsafe void delete(void* p, uint size)
    {
        if (p != null)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }

    /// <summary>
    /// Makes an empty search in the block and returns it.
    /// </summary>
    public static unsafe search_t* ajj(search_t* p)
    {
        byte* pb = (byte*)p;
        for (int i = 0; i < sizeof(search_t); ++i)
        {
            pb[i] = 0;
        }
        return p;
    }

    /// <summary>
    /// Frees the characters of a string and leaves it empty.
    /// </summary>
    public static unsafe void awr(gg* s)
    {
        if (s->m_pText != null)
        {
            Marshal.FreeHGlobal((IntPtr)s->m_pText);
        }
        s->m_pText = null;
        s->m_iLength = 0;
    }

    /// <summary>
    /// Copies src into dst, which gets characters of its own.
    /// </summary>
    public static unsafe void ays(gg* dst, gg* src)
    {
        if (dst == src)
        {
            return;
        }
        awr(dst);
        if (src->m_iLength > 0)
        {
            char* pText = (char*)Marshal.AllocHGlobal(src->m_iLength * sizeof(char));
            for (int i = 0; i < src->m_iLength; ++i)
            {
                pText[i] = src->m_pText[i];
            }
            dst->m_pText = pText;
            dst->m_iLength = src->m_iLength;
        }
    }

    /// <summary>
    /// True when both searches have the same pattern and the same three flags.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool aze(search_t* a, search_t* b)
    {
        if (a->m_pattern.m_iLength != b->m_pattern.m_iLength
            || a->m_bBackward != b->m_bBackward
            || a->m_bIgnoreCase != b->m_bIgnoreCase
            || a->m_bMatchCase != b->m_bMatchCase)
        {
            return false;
        }
        for (int i = 0; i < a->m_pattern.m_iLength; ++i)
        {
            if (a->m_pattern.m_pText[i] != b->m_pattern.m_pText[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Records whether the search's compiled pattern is current.
    /// </summary>
    public static unsafe void azd(search_t* s, [MarshalAs(UnmanagedType.U1)] bool b)
    {
        s->m_bCompiled = (byte)(b ? 1 : 0);
    }

    #endregion Native memory

    #region Engine

    public static ViOptions avu(ViCore core)
    {
        return core.GetOptions();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public static bool avv(ViOptions options, ViOption option)
    {
        return options.Get(option);
    }

    /// <summary>
    /// The snapshot line at the top or the bottom of the view's visible lines.
    /// </summary>
    public static ITextSnapshotLine asm(ITextView view, ViScreenLine which)
    {
        ITextViewLineCollection lines = view.TextViewLines;
        ITextViewLine line = (which == ViScreenLine.W_TOP) ? lines.FirstVisibleLine : lines.LastVisibleLine;
        return line.Start.GetContainingLine();
    }

    /// <summary>
    /// a - b, never below 0.
    /// </summary>
    public static uint aux(uint a, uint b)
    {
        return (a > b) ? a - b : 0u;
    }

    #endregion Engine

    #region Licence and trial

    static string ProductKeyName()
    {
        return @"Software\" + LicenseData.ShortNameForNewKey;
    }

    /// <summary>
    /// Records the date of the first run, once.
    /// </summary>
    public static void vep_WriteTrialPeriodControlItemsIfFirstTime(ProductData _productData)
    {
        using (RegistryKey qKey = Registry.CurrentUser.CreateSubKey(ProductKeyName()))
        {
            if (qKey.GetValue(ms_strFirstRunValue) == null)
            {
                qKey.SetValue(ms_strFirstRunValue, DateTime.Today.ToString(ms_strDateFormat, CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Asks the licence server about the stored name and key; no stored key is not registered.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool vep_CheckRegistered()
    {
        using (RegistryKey qKey = Registry.CurrentUser.OpenSubKey(ProductKeyName()))
        {
            string strName = (qKey != null) ? qKey.GetValue("LicenseName") as string : null;
            string strKey = (qKey != null) ? qKey.GetValue("LicenseKey") as string : null;
            if (strName == null || strKey == null)
            {
                return false;
            }
            return LicenceServer.CheckKey(strName, strKey);
        }
    }

    /// <summary>
    /// Runs the trial: it goes on only while the recorded first run lies within the trial period;
    /// a missing, unreadable or future record ends it.
    /// </summary>
    public static void ark(ProductData _productData)
    {
        g_bTrialRunning = false;
        using (RegistryKey qKey = Registry.CurrentUser.OpenSubKey(ProductKeyName()))
        {
            DateTime firstRun;
            string strFirstRun = (qKey != null) ? qKey.GetValue(ms_strFirstRunValue) as string : null;
            if (strFirstRun != null
                && DateTime.TryParseExact(strFirstRun, ms_strDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out firstRun)
                && firstRun <= DateTime.Today
                && (DateTime.Today - firstRun).TotalDays < ms_iTrialDays)
            {
                g_bTrialRunning = true;
            }
        }
    }

    #endregion Licence and trial
}
