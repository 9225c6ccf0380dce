/*
 * Holds one compile-time constant: a lowercase hexadecimal string named as the payload's SHA-256
 * digest.
 */
namespace Melretro.Release
{
    internal static class ReleasePins
    {
        /// <summary>
        /// Being const, this value is copied into each use when compiled.
        /// </summary>
        internal const string PayloadSha256 = "371f23aa2d27d35361f87a9772946b900a3bf8ac878709355a76c1576200b0a4";
    }
}
