using System;
using System.IO;

namespace WebSrv
{
    /// <summary>
    /// Settings of the running server. btnStart_Click sets them from the window.
    /// </summary>
    public class SrvInfo
    {
        public static string wwwroot = @"\";       //网站根目录
        public static string defaultpage = "index.htm";   //主页，每行一个
        public static bool browdirect = true;      //是否允许浏览目录
        public static bool writelog = true;        //是否记录日志

        /// <summary>
        /// Get the web root folder. A root that starts with a backslash lies under the data
        /// folder; any other root is a full path.
        /// </summary>
        public static string GetBaseDir()
        {
            if (wwwroot.StartsWith(@"\"))
            {
                return Path.Combine(RequestProcessor.GetDataFolder(), wwwroot.Substring(1));
            }
            return wwwroot;
        }
    }
}
