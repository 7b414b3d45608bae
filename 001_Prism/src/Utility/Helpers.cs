/*
 * Re-exposes Rhino's separator for nested component name paths.
 */
using Rhino.DocObjects;
using Rhino.Display;
using Rhino;

namespace Prism.Utility
{
    public static class Helpers
    {
        public static string NamePathSeparator => ModelComponent.NamePathSeparator;
    }
}
