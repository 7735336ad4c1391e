// Stand-in for the engine's dictionary setup type library (PDSETUPLib and its interop namespace):
// imports a dictionary file into a direction of the file-backed engine folder.
using System.IO;
using System.Runtime.InteropServices;
using PROMTOBJLib;

namespace PDSETUPLib
{
    public interface IPromt8DTSetup
    {
        void Initialize2(int nMode, string strClientName, int nFlags);
        void DirectionAvailable(int nDirID);
        void ImportDictionary(string strPath, int nDirID, int nFlags, int hWndParent);
    }
}

namespace Interop.PDSETUPLib
{
    public class Promt8DTSetupClass : CComStub, global::PDSETUPLib.IPromt8DTSetup
    {
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// The engine folder needs no session, so there is nothing to open.
        /// </summary>
        public void Initialize2(int nMode, string strClientName, int nFlags)
        {
        }

        public void DirectionAvailable(int nDirID)
        {
            if (!Directory.Exists(CEngine.DirectionFolder(nDirID)))
            {
                throw new COMException(string.Format("Direction {0} is not installed", nDirID), E_FAIL);
            }
        }

        public void ImportDictionary(string strPath, int nDirID, int nFlags, int hWndParent)
        {
            DirectionAvailable(nDirID);
            File.Copy(strPath, Path.Combine(CEngine.DirectionFolder(nDirID), Path.GetFileName(strPath)), true);
        }
    }
}
