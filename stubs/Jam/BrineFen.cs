// Stand-in for the maker's shared library (Jam.BrineFen): nothing in this repo reads what the
// library's Initialize does, so the stand-in only keeps the core object; Initialize throws
// InvalidOperationException when no product is named.
using System;

namespace Jam
{
    /// <summary>
    /// Names the product that uses the library.
    /// </summary>
    public class BrineFenObject
    {
        public string Product { get; set; }

        public string ProductVarName { get; set; }
    }

    public static class BrineFen
    {
        public static BrineFenObject CoreObject { get; set; }

        public static void Initialize()
        {
            if (CoreObject == null || string.IsNullOrEmpty(CoreObject.Product))
            {
                throw new InvalidOperationException("BrineFen.CoreObject names no product.");
            }
        }
    }
}
