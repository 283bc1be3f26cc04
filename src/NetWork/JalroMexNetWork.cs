/*
 * Looks up an address of the local machine and reports success instead of throwing.
 */
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

namespace NorlaVo.NetWork
{
    public class JalroMexNetWork
    {
        /// <summary>
        /// 获取本机IP方法,格式如下：192.168.1.123
        /// </summary>
        /// <param name="ipaddress"></param>
        /// <returns></returns>
        public static bool GetLocalIP(out IPAddress ipaddress)
        {
            bool result = false;
            ipaddress = null;
            try
            {
                // Resolves the host name twice and takes the last entry of the address list; for a
                // list [A, B] it returns B. An empty list or a failed lookup is caught, returning
                // false with ipaddress still null.
                ipaddress = System.Net.Dns.GetHostByName(System.Net.Dns.GetHostName()).AddressList[System.Net.Dns.GetHostByName(System.Net.Dns.GetHostName()).AddressList.Length - 1];
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }
    }
}
