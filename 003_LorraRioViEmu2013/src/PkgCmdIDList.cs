/*
 * Command identifier number for the package's command: 0x100, which is 256.
 */
namespace LorraRio.ViEmu2013
{
    static class PkgCmdIDList
    {
        public const uint cmdidViEmuCommand = 0x100;
    };
}
