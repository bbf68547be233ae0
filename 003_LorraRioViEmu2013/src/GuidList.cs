/*
 * Identifier strings for the package and its command set, kept as constants so attributes can use
 * them.
 */
using System;

namespace LorraRio.ViEmu2013
{
    static class GuidList
    {
        public const string guidViEmu2013PkgString = "8eee5c37-a35d-485c-82d1-a0de463fcbe5";
        public const string guidViEmu2013CmdSetString = "42BB123A-3E15-4912-8364-5564FA45D454";
        /// <summary>
        /// Parsed once, when the class is first initialized.
        /// </summary>
        public static readonly Guid guidViEmu2013CmdSet = new Guid(guidViEmu2013CmdSetString);
    };
}
