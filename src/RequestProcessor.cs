using System;
using System.IO;

namespace WebSrv
{
    public class RequestProcessor
    {
        /// <summary>
        /// Get the data folder, the folder that holds WebSrv.exe. WebSrv.ini and WebSrv.log live
        /// there.
        /// </summary>
        public static string GetDataFolder()
        {
            return Path.GetDirectoryName(typeof(RequestProcessor).Assembly.Location);
        }
    }
}
