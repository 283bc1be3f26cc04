/*
 * Wraps the Windows private-profile API so that one INI file can be read and written by section
 * and key. The file's path is fixed when the object is built. The constructor stores the path and,
 * when it contains a backslash, creates the parent folder and an empty file if either is missing.
 * Every later read or write passes the stored path straight to kernel32. Reads use a fixed
 * 256-character buffer. The string overload of GetValueOfKey turns a missing key into an empty
 * string.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace NorlaVo.Config
{
    /// <summary>
    /// INI格式的配置文件读写类
    /// </summary>
    public class JalroMexIniFile
    {
          /// <summary>
          /// No CharSet is given, so strings cross into these kernel32 calls marshalled as ANSI.
          /// </summary>
          [DllImport("kernel32")]
          private static extern bool WritePrivateProfileString(string field, string key, string val, string filePath);//写INI文件
          [DllImport("kernel32")]
          private static extern int GetPrivateProfileString(string field, string key, string def, StringBuilder retVal, int size, string filePath);//读INI文件
          /// <summary>
          /// Set once in the constructor; every read and write uses this path.
          /// </summary>
          private string m_fileName = "";

         /// <summary>
         /// 构造函数
         /// </summary>
         /// <param name="fileName">INI文件的路径</param>
          public JalroMexIniFile(string fileName)
          { 
              // The assert only runs in debug builds, so an empty name reaches the later calls in
              // release builds.
              Debug.Assert(fileName.Length > 0);
              m_fileName = fileName;
              // Must come after m_fileName is assigned, because EnsureFileExist reads that field.
              EnsureFileExist();//检查文件是否存在
          }
          /// <summary>
          /// 写INI文件
          /// </summary>
          /// <param name="field">字段</param>
          /// <param name="key">键</param>
          /// <param name="value">键值</param>
          /// <returns></returns>
          public bool SetValueOfKey(string field, string key, string value)
          {
              // Returns the kernel32 result unchanged; the call creates the section and key in the
              // file when they are absent.
              return WritePrivateProfileString(field, key, value, m_fileName);
          }
          /// <summary>
          /// 读INI文件
          /// </summary>
          /// <param name="field">字段</param>
          /// <param name="key">键</param>
          /// <param name="value">返回键值</param>
          /// <returns></returns>
          public bool GetValueOfKey(string field, string key, ref string value)
          {
              const int SIZE = 256;
              StringBuilder temp = new StringBuilder(SIZE);
              // Returns the number of characters copied; a value longer than SIZE-1 characters is
              // cut short, and the empty default makes a missing key return 0.
              int i = GetPrivateProfileString(field, key, "", temp, SIZE, m_fileName);
              // value is left as the caller passed it when nothing was read, so its prior content
              // survives a missing key or an empty value.
              if (i > 0)
              {
                  value = temp.ToString();
              }   
              return (i > 0);
          }
          /// <summary>
          /// 读INI文件
          /// </summary>
          /// <param name="field"></param>
          /// <param name="key"></param>
          /// <returns></returns>
          public string GetValueOfKey(string field, string key)
          {
              // Starts empty, so a missing key yields "" rather than null.
              string value = "";
              GetValueOfKey(field, key, ref value);
              return value;
          }

          /// <summary>
          /// 判断是否存在指定的INI文件
          /// </summary>
          private void EnsureFileExist()
          {
              // Only a backslash counts as a separator, so a bare file name gives -1 and skips
              // both the folder and file checks.
              int index = m_fileName.LastIndexOf("\\");
              if (index >= 0)
              {
                  string path=m_fileName.Substring(0, index);
                  if (!Directory.Exists(path))
                  {
                      Directory.CreateDirectory(path);
                  }
                  if (!File.Exists(m_fileName))
                  {
                      // Opening and then closing a StreamWriter leaves a zero-length file on disk.
                      StreamWriter sw = new StreamWriter(m_fileName);
                      sw.Close();
                  }

              }
          }
    }
}
