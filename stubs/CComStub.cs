// Stand-in support for the engine's COM type libraries: the COM base of every stand-in and the
// file-backed engine folder that they read and write (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PROMTOBJLib
{
    /// <summary>
    /// Creating a class derived from this [ComImport] class makes Mono call CoCreateInstance
    /// (stubs/ole32.c), so every stand-in is a COM object to Marshal.ReleaseComObject.
    /// </summary>
    [ComImport, Guid("6F1A0C3E-52B4-4E0B-9A53-3C2D7E1B8A40")]
    public class CComObject
    {
    }

    /// <summary>
    /// The one class over the [ComImport] base that all stand-ins derive from.
    /// </summary>
    public class CComStub : CComObject
    {
    }

    /// <summary>
    /// The engine's folder, given by OBTAREN_ENGINE_DIR: a subfolder per direction, named by its
    /// DirID, holding dictionary files of name=value lines, the general dictionary among them,
    /// and the template file listing dictionary UUIDs.
    /// </summary>
    internal static class CEngine
    {
        public const string ENGINE_DIR_VAR = "OBTAREN_ENGINE_DIR";
        public const string GENERAL_FILE = "general.dct";
        public const string TEMPLATE_FILE = "template.lst";

        public static string DirectionFolder(int nDirID)
        {
            return Path.Combine(Environment.GetEnvironmentVariable(ENGINE_DIR_VAR), nDirID.ToString());
        }

        public static string[] Directions()
        {
            string[] arrDirs = Directory.GetDirectories(Environment.GetEnvironmentVariable(ENGINE_DIR_VAR));
            Array.Sort(arrDirs, StringComparer.Ordinal);
            return arrDirs;
        }

        public static string[] Dictionaries(string strDirFolder)
        {
            return Directory.GetFiles(strDirFolder)
                .Where(strFile => Path.GetFileName(strFile) != TEMPLATE_FILE)
                .OrderBy(strFile => strFile, StringComparer.Ordinal).ToArray();
        }

        public static Dictionary<string, string> ReadProps(string strPath)
        {
            Dictionary<string, string> props = new Dictionary<string, string>();
            foreach (string strLine in File.ReadAllLines(strPath))
            {
                int nPos = strLine.IndexOf('=');
                if (nPos > 0)
                {
                    props[strLine.Substring(0, nPos)] = strLine.Substring(nPos + 1);
                }
            }
            return props;
        }

        public static void WriteProps(string strPath, Dictionary<string, string> props)
        {
            File.WriteAllLines(strPath, props.Select(prop => prop.Key + "=" + prop.Value));
        }
    }
}
