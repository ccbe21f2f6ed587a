// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: hands on to Lib.Harmony's class processor.
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
