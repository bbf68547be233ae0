namespace VSHub
{
    /// <summary>
    /// The user's preferences, one registry value each under the product's key.
    /// </summary>
    public enum Preference
    {
        PreferenceArea_EnablePlugin,
        PreferenceArea_IgnoreCapsLock,
        PreferenceArea_DefaultWinClipboard,
        PreferenceArea_Beep,
        PreferenceArea_InsVSMark,
        PreferenceArea_PreventReadOnly,
        PreferenceArea_UseVSSelection,
        PreferenceArea_WinWordWrap,
        PreferenceArea_TextMarkers,
        PreferenceArea_IgnoreCase,
        PreferenceArea_SmartCase,
        PreferenceArea_HLSearch,
        PreferenceArea_IncSearch
    }

    /// <summary>
    /// VSHub cannot reference the packages, so the command set of their GuidList is repeated here.
    /// </summary>
    public static class ViEmuGuids
    {
        public const string guidViEmuTenCmdSetString = "42BB123A-3E15-4912-8364-5564FA45D454";
        public static readonly System.Guid guidViEmuTenCmdSet = new System.Guid(guidViEmuTenCmdSetString);
    }
}
