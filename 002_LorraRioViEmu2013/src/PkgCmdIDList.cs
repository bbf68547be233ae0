/*
 * Numeric ID identifying a command within the package's command set.
 */
namespace LorraRio.ViEmu2013
{
    static class PkgCmdIDList
    {
        public const uint cmdidViEmuCommand = 0x100;
    };
}
