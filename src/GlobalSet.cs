/*
 * Holds process-wide settings as static properties. The static constructor sets ModulePath to the
 * directory of the running assembly and then ConfigPath to its "bf_config" subpath; this order is
 * needed because ConfigPath is built from ModulePath.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PelvaRex
{
    /// <summary>
    /// 存放用户基本信息
    /// </summary>
    internal class GlobalSet
    {
        /// <summary>
        /// 模块的所在目录 
        /// （注：如果模块没有进行过安装，那么它不会被放置到Revit的应用程序目录中。
        /// 因此我们所存储的内容是不会被放置到模块的安装目录的。
        /// 作为替代，可以使用用户应用程序数据目录）
        /// </summary>
        public static string ModulePath { get; set; }

        public static string ConfigPath { get; set; }

        public static User User { get; set; }

        static GlobalSet()
        {
            SetModulePath();
            SetConfigPath();
        }

        /// <summary>
        /// Has no body; calling it only makes sure the static constructor has run, so both paths
        /// are set.
        /// </summary>
        public static void Create() { }

        //设置设置模块所在目录
        private static void SetModulePath()
        {
            ModulePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static void SetConfigPath()
        {
            ConfigPath = Path.Combine(ModulePath, "bf_config");
        }

        public static List<string> GetLinkDocsForCalc()
        {
            return new List<string>();
        }
    }
}
