/*
 * An empty public class holding only a parameterless constructor.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorlaVo
{
    /// <summary>
    /// 通用的公共类
    /// </summary>
    public class JalroMexCommon
    {
        public JalroMexCommon()
        {
        }
    }
}
