// Stand-in for SPT.Reflection.Patching: a patch class whose Enable patches its target through Harmony with its own prefix and postfix.
using System.Reflection;
using HarmonyLib;

namespace SPT.Reflection.Patching
{
    public class PatchPrefixAttribute : Attribute;

    public class PatchPostfixAttribute : Attribute;

    public abstract class ModulePatch
    {
        protected abstract MethodBase GetTargetMethod();

        public void Enable() => new Harmony(GetType().FullName).Patch(GetTargetMethod(), PatchMethod<PatchPrefixAttribute>(), PatchMethod<PatchPostfixAttribute>());

        private HarmonyMethod PatchMethod<T>() where T : Attribute
        {
            MethodInfo method = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(candidate => candidate.IsDefined(typeof(T)));
            return method == null ? null : new HarmonyMethod(method);
        }
    }
}
