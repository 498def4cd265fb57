/*
 * Reads the machine's product version and BIOS serial number through WMI queries, and keeps each
 * in a static field once a read succeeds. The properties return the cached value when it is set
 * and otherwise run the query. A query that throws or finds no object returns an empty string
 * without filling the cache, so the next access queries again.
 */
using BrateRa.Utils;
using System;
using System.Management;

namespace BrateRa
{
    internal class SystemInfoHelper
    {
        private static string _sn = null;
        private static string _csProductVersion = null;
        internal static string CSProductVersion
        {
            get { return _csProductVersion ?? GetCSProductVersion(); }
        }
         

        internal static string SN
        {
            get { return _sn ?? GetBIOSSerialNumber(); }
            
        }

        private static string GetCSProductVersion()
        {
            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT Version FROM Win32_ComputerSystemProduct"))
                {
                    foreach (var obj in mos.Get())
                    {
                        var versionObj = obj["Version"];
                        // Objects with a null Version are skipped; if all are null the method
                        // falls through to an empty result that is not cached.
                        if (versionObj != null)
                        {
                            _csProductVersion = versionObj.ToString();
                            return _csProductVersion;
                        }
                    } 
                }
            }
            catch (Exception e)
            {
                LogHelper.Warning($"Get Version Failed ,Message: {e.Message}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Being public, a direct call always re-queries and overwrites the cached serial.
        /// </summary>
        public static string GetBIOSSerialNumber()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(new ManagementScope("root\\CIMV2"), new ObjectQuery("SELECT SerialNumber FROM Win32_BIOS")))
                { 
                    foreach (var obj in searcher.Get())
                    {
                        // Only the first BIOS object is read; a null serial is cached as an empty
                        // string, so later SN reads stop querying.
                        _sn = obj["SerialNumber"]?.ToString() ?? string.Empty;
                        return _sn;
                    } 
                } 
            }catch(Exception e)
            {
                LogHelper.Warning($"Get Sn Failed ,Message: {e.Message}");
            }
            return string.Empty ;
        } 
    }
}
