/*
 * Keeps the package and command-set identifiers as string constants, and also parses the
 * command-set one into a Guid.
 */
using System;

namespace LorraRio.ViEmu
{
    static class GuidList
    {
        public const string guidViEmuPkgString = "1169820c-20d9-4441-85da-74aa04de985a";
        public const string guidViEmuCmdSetString = "42BB123A-3E15-4912-8364-5564FA45D454";

        public static readonly Guid guidViEmuCmdSet = new Guid(guidViEmuCmdSetString);
    };
}
