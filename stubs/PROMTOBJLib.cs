// Stand-in for the engine's object type library (PROMTOBJLib): the server's directions, their
// dictionaries and template, the dictionary class object and the dictionary view (Ctl), all
// over the file-backed engine folder of CEngine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PROMTOBJLib
{
    public interface IPromtSvrDirections
    {
        short Count { get; }
        IPromtSvrDirection get_Direction(short nIndex);
    }

    public interface IPromtSvrDirection
    {
        int DirID { get; }
    }

    public interface IPromtSvrDirection6 : IPromtSvrDirection
    {
        object Dictionaries { get; }
        IPromtTemplates Templates { get; }
    }

    public interface IPromtTemplates
    {
        short Count { get; }
        IPromtTemplate get_Template(short nIndex);
    }

    public interface IPromtTemplate
    {
        void AddDictionary(string strUUID, ref short nIndex);
    }

    public interface IPromtDictionaries12
    {
        object get_Dictionary(int nIndex);
    }

    public interface IPromtDictionary12
    {
        int LicNumber { get; }
        int Localize { get; }
        int ExpiresDate { get; }
        int SetupDate { get; }
    }

    public interface IPromtDictionary6
    {
        int DirID { get; }
        void GetPropUUID(ref Guid guid);
        int LicNumber { set; }
        int Localize { set; }
        int ExpiresDate { set; }
        int SetupDate { set; }
        void PutDictInfoProp(string strProp, int nSize, ref sbyte pValue);
    }

    public interface IPromtDictionaryCF3
    {
        object Open2(int nFlags, string strPath);
    }

    public interface IPromtCtlDirections
    {
        short Count { get; }
        int get_DirID(short nIndex);
        IPromtCtlDictionaries get_Dictionaries(short nIndex);
    }

    public interface IPromtCtlDictionaries
    {
        short Count { get; }
        IPromtCtlDictionary get_Dictionary(short nIndex);
    }

    public interface IPromtCtlDictionaries3 : IPromtCtlDictionaries
    {
        void AddAllDictionaries();
    }

    public interface IPromtCtlDictionary
    {
        string Title { get; }
        string UUID { get; }
    }

    /// <summary>
    /// The engine's server. Like an installed engine, it makes PromtDictionaryClass's class object
    /// known to COM (stubs/ole32.c) when it is first created.
    /// </summary>
    public class PromtSvrClass : CComStub
    {
        private const int CLSCTX_INPROC_SERVER = 1;
        private const int REGCLS_MULTIPLEUSE = 1;
        private static CDictionaryFactory s_Factory;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid rclsid, IntPtr pUnk, int dwClsContext, int flags, out int lpdwRegister);

        public PromtSvrClass()
        {
            if (null == s_Factory)
            {
                s_Factory = new CDictionaryFactory();
                Guid clsid = typeof(PromtDictionaryClass).GUID;
                IntPtr pUnk = Marshal.GetIUnknownForObject(s_Factory);
                int nCookie;
                Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref clsid, pUnk, CLSCTX_INPROC_SERVER, REGCLS_MULTIPLEUSE, out nCookie));
                Marshal.Release(pUnk);
            }
        }

        public IPromtSvrDirections Directions
        {
            get { return new CDirections(); }
        }
    }

    /// <summary>
    /// A dictionary file, opened through the class object or as a direction's general dictionary,
    /// and listed by the Ctl view. Setters write back to the file.
    /// </summary>
    [Guid("0E4C7A52-9D3B-4F61-8B2E-5A7D1C3F9E08")]
    public class PromtDictionaryClass : CComStub, IPromtDictionary6, IPromtDictionary12, IPromtCtlDictionary
    {
        private string m_strPath;
        private Dictionary<string, string> m_Props;

        internal PromtDictionaryClass(string strPath)
        {
            m_strPath = strPath;
            m_Props = CEngine.ReadProps(strPath);
        }

        public int DirID { get { return GetInt("DirID"); } }
        public int LicNumber { get { return GetInt("LicNumber"); } set { Put("LicNumber", value.ToString()); } }
        public int Localize { get { return GetInt("Localize"); } set { Put("Localize", value.ToString()); } }
        public int ExpiresDate { get { return GetInt("ExpiresDate"); } set { Put("ExpiresDate", value.ToString()); } }
        public int SetupDate { get { return GetInt("SetupDate"); } set { Put("SetupDate", value.ToString()); } }

        public string Title
        {
            get
            {
                string strTitle;
                return m_Props.TryGetValue("title_w", out strTitle) ? strTitle : "";
            }
        }

        public string UUID
        {
            get { return new Guid(m_Props["UUID"]).ToString("B").ToUpper(); }
        }

        public void GetPropUUID(ref Guid guid)
        {
            guid = new Guid(m_Props["UUID"]);
        }

        /// <summary>
        /// The value is nSize bytes of UTF-16 text starting at pValue.
        /// </summary>
        public unsafe void PutDictInfoProp(string strProp, int nSize, ref sbyte pValue)
        {
            fixed (sbyte* pBytes = &pValue)
            {
                Put(strProp, Encoding.Unicode.GetString((byte*)pBytes, nSize));
            }
        }

        private int GetInt(string strName)
        {
            string strValue;
            return m_Props.TryGetValue(strName, out strValue) ? int.Parse(strValue) : 0;
        }

        private void Put(string strName, string strValue)
        {
            m_Props[strName] = strValue;
            CEngine.WriteProps(m_strPath, m_Props);
        }
    }

    /// <summary>
    /// PromtDictionaryClass's class object.
    /// </summary>
    internal class CDictionaryFactory : CComStub, IPromtDictionaryCF3
    {
        public object Open2(int nFlags, string strPath)
        {
            return new PromtDictionaryClass(strPath);
        }
    }

    /// <summary>
    /// The installed directions, as the server and the Ctl view list them.
    /// </summary>
    internal class CDirections : CComStub, IPromtSvrDirections, IPromtCtlDirections
    {
        private string[] m_Folders = CEngine.Directions();

        public short Count { get { return (short)m_Folders.Length; } }

        public IPromtSvrDirection get_Direction(short nIndex)
        {
            return new CSvrDirection(m_Folders[nIndex]);
        }

        public int get_DirID(short nIndex)
        {
            return int.Parse(Path.GetFileName(m_Folders[nIndex]));
        }

        public IPromtCtlDictionaries get_Dictionaries(short nIndex)
        {
            return new CCtlDictionaries(m_Folders[nIndex]);
        }
    }

    internal class CSvrDirection : CComStub, IPromtSvrDirection6, IPromtDictionaries12
    {
        private string m_strFolder;

        public CSvrDirection(string strFolder)
        {
            m_strFolder = strFolder;
        }

        public int DirID { get { return int.Parse(Path.GetFileName(m_strFolder)); } }

        /// <summary>
        /// A direction object serves as the list of its own dictionaries.
        /// </summary>
        public object Dictionaries { get { return new CSvrDirection(m_strFolder); } }
        public IPromtTemplates Templates { get { return new CTemplate(m_strFolder); } }

        /// <summary>
        /// Only the general dictionary (index -1) is kept by the server's list.
        /// </summary>
        public object get_Dictionary(int nIndex)
        {
            if (-1 != nIndex)
            {
                throw new ArgumentOutOfRangeException("nIndex");
            }
            return new PromtDictionaryClass(Path.Combine(m_strFolder, CEngine.GENERAL_FILE));
        }
    }

    /// <summary>
    /// A direction has one template, so its template list is the template itself: a file of
    /// dictionary UUIDs in order.
    /// </summary>
    internal class CTemplate : CComStub, IPromtTemplates, IPromtTemplate
    {
        private string m_strFolder;

        public CTemplate(string strFolder)
        {
            m_strFolder = strFolder;
        }

        public short Count { get { return 1; } }

        public IPromtTemplate get_Template(short nIndex)
        {
            if (0 != nIndex)
            {
                throw new ArgumentOutOfRangeException("nIndex");
            }
            return new CTemplate(m_strFolder);
        }

        /// <summary>
        /// Appends the UUID after the template's entries and gives back its position.
        /// </summary>
        public void AddDictionary(string strUUID, ref short nIndex)
        {
            string strTemplate = Path.Combine(m_strFolder, CEngine.TEMPLATE_FILE);
            File.AppendAllLines(strTemplate, new string[] { strUUID });
            nIndex = (short)(File.ReadAllLines(strTemplate).Length - 1);
        }
    }

    /// <summary>
    /// The dictionary view: an installed direction's dictionaries, read from its folder.
    /// </summary>
    public class PromtCtlDocumentClass : CComStub
    {
        /// <summary>
        /// The view reads the engine folder, so there is nothing to open.
        /// </summary>
        public void Initialize(string strClientName, object pLogon, object pParent)
        {
        }

        public object Directions
        {
            get { return new CDirections(); }
        }
    }

    internal class CCtlDictionaries : CComStub, IPromtCtlDictionaries3
    {
        private string[] m_Files;

        public CCtlDictionaries(string strFolder)
        {
            m_Files = CEngine.Dictionaries(strFolder);
        }

        public short Count { get { return (short)m_Files.Length; } }

        public IPromtCtlDictionary get_Dictionary(short nIndex)
        {
            return new PromtDictionaryClass(m_Files[nIndex]);
        }

        /// <summary>
        /// The view lists every dictionary in the folder already.
        /// </summary>
        public void AddAllDictionaries()
        {
        }
    }
}
