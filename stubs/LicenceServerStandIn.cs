// STAND-IN: the licence server that checks registration keys is not part of this project. This
// replacement, compiled into VSHub alone, refuses every key, so no build registers the product.
using System;

namespace NGBridge
{
    /// <summary>
    /// Stands in for the licence server: every name and key is refused.
    /// </summary>
    public static class LicenceServer
    {
        public static bool CheckKey(string _name, string _key)
        {
            return false;
        }
    }
}
