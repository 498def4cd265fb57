using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BrateRa.Utils
{
    /// <summary>
    /// 通过 MSXML2.ServerXMLHTTP.6.0（COM，后期绑定）发起同步 GET。
    /// </summary>
    internal static class MsxmlHttp
    {
        private const string ProgId = "MSXML2.ServerXMLHTTP.6.0";

        /// <summary>请求已发出并收到响应时返回 true 与 HTTP 状态；无法发送（含无 COM）时返回 false。</summary>
        internal static bool TryGet(string url, out int status)
        {
            status = 0;
            object request = null;
            try
            {
                Type type = Type.GetTypeFromProgID(ProgId);
                if (type == null)
                {
                    LogHelper.Warning("MsxmlHttp: " + ProgId + " is not available");
                    return false;
                }

                request = Activator.CreateInstance(type);
                type.InvokeMember("open", BindingFlags.InvokeMethod, null, request, new object[] { "GET", url, false });
                type.InvokeMember("send", BindingFlags.InvokeMethod, null, request, new object[0]);
                status = Convert.ToInt32(type.InvokeMember("status", BindingFlags.GetProperty, null, request, null));
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("MsxmlHttp: GET " + url + " failed — " + ex.Message);
                return false;
            }
            finally
            {
                if (request != null && Marshal.IsComObject(request))
                    Marshal.ReleaseComObject(request);
            }
        }
    }
}
