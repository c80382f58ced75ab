// Stand-in for HarmonyX's static Harmony.UnpatchID(string), which the served Lib.Harmony lacks: a
// C# 14 static extension that removes every patch of that owner through Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
        }
    }
}
