/*
 * Stand-in for the members of HarmonyX, the Harmony that BepInEx ships, that the plug-in calls and
 * Lib.Harmony lacks. They hand on to Lib.Harmony, which does the patching.
 */
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Patches every target that each [HarmonyPatch] attribute of each method of the type
        /// names, as prefix, postfix or transpiler after the method's own attribute.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                foreach (HarmonyPatch patch in method.GetCustomAttributes<HarmonyPatch>())
                {
                    MethodInfo original = AccessTools.Method(patch.info.declaringType, patch.info.methodName, patch.info.argumentTypes);
                    HarmonyMethod patchMethod = new HarmonyMethod(method);
                    harmony.Patch(original,
                        prefix: method.IsDefined(typeof(HarmonyPrefix)) ? patchMethod : null,
                        postfix: method.IsDefined(typeof(HarmonyPostfix)) ? patchMethod : null,
                        transpiler: method.IsDefined(typeof(HarmonyTranspiler)) ? patchMethod : null);
                }
            }
        }

        /// <summary>
        /// Removes every patch made under this instance's Harmony id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
