/*
 * Resolves two game assemblies for reflection. Each getter first loads the DLL from a fixed
 * absolute path in the game's Managed folder. If that load throws, it scans the assemblies already
 * loaded in the current AppDomain for a matching simple name. When both lookups fail it returns
 * null, so callers have to handle null.
 */
using System;
using System.Reflection;

namespace Caldalin
{
    /// <summary>
    /// 程序集加载辅助类
    /// </summary>
    internal static class AssemblyHelper
    {
        public static Assembly GetGameAssembly()
        {
            try
            {
                return Assembly.LoadFrom(
                    "E:\\SteamLibrary\\steamapps\\common\\Totally Accurate Battle Simulator\\TotallyAccurateBattleSimulator_Data\\Managed\\Assembly-CSharp.dll");
            }
            catch
            {
                // 回退到 AppDomain 已加载的程序集
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Compares simple names only, so any version or culture of the assembly
                    // matches. The first match in enumeration order is returned.
                    if (asm.GetName().Name == "Assembly-CSharp")
                        return asm;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取 bolt.user 程序集
        /// </summary>
        public static Assembly GetBoltUserAssembly()
        {
            try
            {
                return Assembly.LoadFrom(
                    "E:\\SteamLibrary\\steamapps\\common\\Totally Accurate Battle Simulator\\TotallyAccurateBattleSimulator_Data\\Managed\\bolt.user.dll");
            }
            catch
            {
                // 回退到 AppDomain 已加载的程序集
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The same name-only match as in GetGameAssembly, applied to the networking
                    // assembly.
                    if (asm.GetName().Name == "bolt.user")
                        return asm;
                }
            }
            return null;
        }
    }
}
