/*
 * Applies every Harmony patch class in the mod's assembly under a private Harmony id. Each class
 * is then checked: its declared target must be among the patched methods, and the class itself
 * must own a prefix, postfix or finalizer there. The finally block removes every patch made under
 * that id, so later tests run on unpatched methods.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace GladiatorManager.Tests
{
    public class PatchTests
    {
        /// <summary>PatchAll stops at the first patch class whose target is missing, which would silently switch off every later patch.</summary>
        [Fact]
        public void PatchAll_AppliesEveryPatchClassToTheStandIns()
        {
            Assembly mod = typeof(Plugin).Assembly;
            var classes = mod.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            var harmony = new Harmony("tests.patchall");
            harmony.PatchAll(mod);
            try
            {
                var patched = harmony.GetPatchedMethods().ToList();
                foreach (var c in classes)
                {
                    // A class may spread its target over several HarmonyPatch attributes, for
                    // example the type on one and the method name on another; Merge combines them
                    // into one description.
                    var info = HarmonyMethod.Merge(c.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList());
                    var target = patched.FirstOrDefault(m => m.DeclaringType == info.declaringType && m.Name == info.methodName);
                    Assert.True(target != null, c.FullName + " did not patch " + info.declaringType?.Name + "." + info.methodName);
                    var owners = Harmony.GetPatchInfo(target);
                    Assert.Contains(owners.Prefixes.Concat(owners.Postfixes).Concat(owners.Finalizers), p => p.PatchMethod.DeclaringType == c);
                }
            }
            finally { harmony.UnpatchAll("tests.patchall"); }
        }
    }
}
