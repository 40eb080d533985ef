using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace SCTCommon
{
    public static class Il2CppUtil
    {
        /// <summary>GUID déclaré par le [BepInPlugin] du plugin.</summary>
        public static string Guid(BasePlugin plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID;
    }
}
