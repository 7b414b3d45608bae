using System.Runtime.InteropServices;
using Rhino.PlugIns;

// Rhino identifies a plug-in by its assembly's Guid.
[assembly: Guid("ba62facd-f05c-4759-892e-90461bd8507f")]

namespace Prism;

/// <summary>
/// The plug-in Rhino loads; Rhino finds its commands, such as <see cref="PrismCommand"/>, in this assembly.
/// </summary>
public class PrismPlugIn : PlugIn
{
}
