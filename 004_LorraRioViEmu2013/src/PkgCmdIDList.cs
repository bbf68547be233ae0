/*
 * Holds a numeric command identifier used within a command set.
 */
namespace LorraRio.ViEmu2013
{
    static class PkgCmdIDList
    {
        public const uint cmdidViEmuCommand = 0x100;
    };
}
