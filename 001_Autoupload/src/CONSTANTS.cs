/*
 * Defines two integer bounds, 49152 and 65535, visible within this assembly.
 */
namespace Autoupload
{
  internal static class CONSTANTS
  {
    internal static readonly int MinPort = 49152;
    internal static readonly int MaxPort = 65535;
  }
}
