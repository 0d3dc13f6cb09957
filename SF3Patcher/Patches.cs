/*
 * Holds the patch options to apply, here a single DebugMode2 flag.
 */
namespace SF3Patcher
{
    public struct Patches
    {
        public bool DebugMode2;
    }
}
