namespace JalvaLin
{
    using System;
    using System.Diagnostics;
    using System.Management;
    using System.Security.Principal;

    public static class ProcessExtensions
    {
        /// <summary>
        /// 取得程序擁有者
        /// </summary>
        /// <param name="process">The process to get the owner from.</param>
        /// <returns>
        /// The process owner.
        /// </returns>
        public static string GetProcessOwner(this Process process)
        {
            string query = "Select * From Win32_Process Where ProcessID = " + process.Id;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection processList = searcher.Get())
            {
                foreach (ManagementObject obj in processList)
                {
                    using (obj)
                    {
                        // GetOwner fills this two-element array in place, with the user at index 0
                        // and the domain at index 1, which is why the result joins them in reverse
                        // order.
                        string[] argList = new string[] { string.Empty, string.Empty };
                        int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                        // Only a return value of 0 counts as success; any other code moves on to
                        // the next object and finally to the fallback string.
                        if (returnVal == 0)
                        {
                            return argList[1] + "\\" + argList[0];
                        }
                    }
                }
            }

            return "NO OWNER";
        }
    }
}
