// Stand-in for a member of the loader's own Harmony build that the Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>
        /// Removes only the patches made under this instance's id; UnpatchAll() without an id would
        /// remove every patch in the process.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
