/*
 * Holds package and command-set identifiers as constant strings for attributes.
 */
using System;

namespace LorraRio.ViEmu2013
{
    static class GuidList
    {
        public const string guidViEmu2013PkgString = "1169820c-20d9-4441-85da-74aa04de985a";
        public const string guidViEmu2013CmdSetString = "42BB123A-3E15-4912-8364-5564FA45D454";
        /// <summary>
        /// Parsed once from the constant string above.
        /// </summary>
        public static readonly Guid guidViEmu2013CmdSet = new Guid(guidViEmu2013CmdSetString);
    };
}
