/*
 * Holds a single numeric command identifier as a constant.
 */
namespace LorraRio.ViEmu
{
    static class PkgCmdIDList
    {
        public const uint cmdidViEmuCommand = 256;
    };
}
