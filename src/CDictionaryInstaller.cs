/*
 * Copies dictionary files into a shared data folder named in the registry and installs a
 * dictionary file into the matching translation direction through COM. ImportDictionary picks the
 * locale entry that matches the installed product's registry locale and opens the file with a
 * class factory. It then copies licence data from the direction's existing dictionary, gives the
 * dictionary a unique title and description, imports it as public and adds it to the direction's
 * first template. Progress and failures go to the caller's feature-event object and to
 * CPromtWebFeatures.Logging.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text;

using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

using PROMTOBJLib;
using PROMTVER;
using Interop.PDSETUPLib;
using ObtaRen.Properties;


namespace ObtaRen
{



    internal static class CDictionaryInstaller
    {
        /// <summary>
        /// Writes one string property into the opened dictionary; strValue is the text and strField
        /// the property name.
        /// </summary>
        private delegate void addingInfo(string strValue, String strField);

        /// <summary>
        /// Import flags passed to the setup object as plain integers.
        /// </summary>
        private enum tagPDSETUPIMPORTFLAGS : int
        {
            PDSETUP_MAKEPUBLIC = 1,
            PDSETUP_CREATETEMPLATE = 2,
        }

        /// <summary>
        /// Returns false when pObj is not an IPromtWebFeatureEvent, the registry key is missing or
        /// copying throws. Otherwise it returns true, even when no copy was needed.
        /// </summary>
        public static bool CopyFile(string strPath, string strDirection, System.DateTime dtLastModified, Object pObj)
        {
            bool ret = false;
            IPromtWebFeatureEvent eventData = pObj as IPromtWebFeatureEvent;
            if (null != eventData)
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(CommonDefs.PROMT_DICT_ER_KEY);
                    if (null != key)
                    {
                        String strCommonData = (String)key.GetValue(CommonDefs.PROMT_COM_DATA);
                        // The registry value is used as a prefix with no separator added, so it
                        // must end with one for the file to land inside that folder.
                        String strFileName = string.Format("{0}{1}",strCommonData, Path.GetFileName(strPath));
                        FileInfo fileInfo = new FileInfo(strFileName);

                        // Copies only when the target is missing or was last written before
                        // dtLastModified, so a newer or equal copy is left alone.
                        if ((fileInfo.Exists && (DateTime.Compare(fileInfo.LastWriteTime, dtLastModified) < 0))
                            || (!fileInfo.Exists))
                        {
                            eventData.SetCurrentTitle(string.Format(Resources.IU_COPY_FILE, Path.GetFileName(strPath)));
                            CPromtWebFeatures.Logging(string.Format("Copying file:{0}", Path.GetFileName(strPath)));
                            // Overwrite is allowed because an older target file may already exist.
                            File.Copy(strPath, strFileName, true);
                            eventData.SetCurrentResult(Resources.FEATURE_REQ_RES_OK);
                        }
                        key.Close();
                        ret = true;
                    }
                }
                catch (System.Exception exp)
                {
                    eventData.SetCurrentResult(Resources.FEATURE_REQ_RES_FAIL);
                    eventData.SetCurrentTitle(string.Format(Resources.FEATURE_ERROR_EXP, exp.Message));
                    CPromtWebFeatures.Logging(exp);
                }
            }
            return ret;
        }

        /// <summary>
        /// Locale identifier read from the registry once, when the class is first used; it is empty
        /// when the value is missing or zero.
        /// </summary>
        static string sLocaleID = GetLocaleProduct();
        /// <summary>
        /// Returns true after a successful import, and also when the setup object rejects the
        /// dictionary's direction. Without a locale entry whose ID matches the product locale,
        /// nothing is imported and the result is false.
        /// </summary>
        public static bool ImportDictionary(String strPath, SFileInfo Info, Object pObj)
        {
            bool ret = false;

            IPromtWebFeatureData eventData = pObj as IPromtWebFeatureData;
            if (null != eventData)
            {
                try
                {
                    IPromtSvrDirections pDirections = (IPromtSvrDirections)eventData.PromtSvrDirections;
                    SDictLocaleInfo localeInfo = Array.Find(Info.LocaleInf, DictLocaleByID);

                    Interop.PDSETUPLib.Promt8DTSetupClass setupClass = new Interop.PDSETUPLib.Promt8DTSetupClass();
                    if (null != pDirections && null!= setupClass && !String.IsNullOrEmpty(localeInfo.ID))
                    {
                        Guid iidDictFactory = typeof(IPromtDictionaryCF3).GUID;
                        Guid classDict = typeof(PromtDictionaryClass).GUID;
                        Guid guidDict = new Guid();
                        IntPtr ptrDict = new System.IntPtr();

                        setupClass.Initialize2(1, eventData.ClientName, 1);

                        // Context 1 asks for an in-process server; any nonzero HRESULT skips the
                        // import and leaves the result false.
                        int nResult = CommonDefs.CoGetClassObject(ref classDict, 1, System.IntPtr.Zero, ref iidDictFactory, out ptrDict);
                        if (0 == nResult)
                        {
                            System.Object obj = Marshal.GetObjectForIUnknown(ptrDict);
                            // The runtime wrapper holds its own reference, so the raw pointer's
                            // reference from CoGetClassObject is released here.
                            Marshal.Release(ptrDict);
                            IPromtDictionaryCF3 dictClass = (IPromtDictionaryCF3)obj;

                            IPromtDictionary6 pDict = (IPromtDictionary6)(dictClass.Open2(16, strPath));
                            IPromtSvrDirection6 pDirection = GetSvrDirection(pDict.DirID, eventData);

                            // The dictionary's UUID serves later for name-clash checks and for the
                            // template entry, formatted in braces and upper case.
                            pDict.GetPropUUID(ref guidDict);
                            try
                            {
                                // Throws when the direction is not available. The catch then
                                // releases the objects opened so far and returns true, so the file
                                // is skipped rather than reported as failed.
                                setupClass.DirectionAvailable(pDict.DirID);
                            }
                            catch (Exception exp)
                            {
                                Marshal.ReleaseComObject(pDict);
                                Marshal.ReleaseComObject(dictClass);
                                Marshal.ReleaseComObject(setupClass);
                                CommonDefs.CoFreeUnusedLibraries();
                                CPromtWebFeatures.Logging(exp);
                                return true;
                            }

                            IPromtDictionaries12 PromtDictionaries = pDirection.Dictionaries as IPromtDictionaries12;

                            if (null != pDirections)
                            {
                                // Copies licence number and localization from the direction's
                                // existing dictionary; expiry and setup dates are copied only when
                                // an expiry date is set.
                                IPromtDictionary12 PromtDict = PromtDictionaries.get_Dictionary(-1) as IPromtDictionary12;
                                pDict.LicNumber = PromtDict.LicNumber;
                                pDict.Localize = PromtDict.Localize;
                                if (0 != PromtDict.ExpiresDate)
                                {
                                    pDict.ExpiresDate = PromtDict.ExpiresDate;
                                    pDict.SetupDate = PromtDict.SetupDate;
                                }
                                Marshal.ReleaseComObject(PromtDict);
                                PromtDict = null;
                            }

                            IPromtCtlDictionaries3 pDicts = (IPromtCtlDictionaries3)GetDictionariesByDirID(pDict.DirID, eventData);
                            if (null != pDicts)
                            {
                                // When the logon is not local, all dictionaries are loaded first
                                // so the title check below sees every existing title.
                                if ((null != eventData.PromtLogon) && (!((IPromt8Logon)eventData.PromtLogon).IsLocal()))
                                {
                                    pDicts.AddAllDictionaries();
                                }

                                // Starts with curNum 0, so the first clash adds a fixed prefix
                                // before numbered suffixes are tried.
                                string strName = UpdateDictName(pDicts, localeInfo.Name, guidDict.ToString("B").ToUpper(), 0);
                                addingInfo dictProp = (value, field) =>
                                {
                                    // The text is encoded as UTF-16 and passed as a signed byte
                                    // buffer, starting at its first element, together with its
                                    // byte length.
                                    byte[] byteValue = Encoding.Unicode.GetBytes(value);
                                    sbyte[] sByteValue = new sbyte[byteValue.Length];
                                    Buffer.BlockCopy(byteValue, 0, sByteValue, 0, byteValue.Length);

                                    pDict.PutDictInfoProp(field, sByteValue.Length, ref sByteValue[0]);
                                };
                                // An empty result from UpdateDictName means it gave up, so the
                                // plain locale name is used.
                                strName = strName.Length > 0 ? strName : localeInfo.Name;
                                dictProp(strName, "title_w");
                                dictProp(localeInfo.Description, "remarks_w");
                                dictProp(localeInfo.Copyright, "copyright_w");
                                

                                // The opened dictionary, the factory and the collections are
                                // released, and unused libraries freed, before the setup object
                                // imports the same file.
                                Marshal.ReleaseComObject(pDicts);
                                pDicts = null;
                                Marshal.ReleaseComObject(PromtDictionaries);
                                PromtDictionaries = null;
                                Marshal.ReleaseComObject(pDict);
                                pDict = null;
                                Marshal.ReleaseComObject(dictClass);
                                dictClass = null;

                                CommonDefs.CoFreeUnusedLibraries();

                                ((IPromtWebFeatureEvent)eventData).SetCurrentTitle(string.Format(Resources.IU_IMPORT_DICTIONARY, strName));
                                CPromtWebFeatures.Logging(string.Format("Installing dictionary:{0}", strName));
                                // Imports with the public flag only, under the direction found for
                                // the dictionary's DirID, with the caller's window as parent.
                                setupClass.ImportDictionary(strPath, pDirection.DirID, (int)tagPDSETUPIMPORTFLAGS.PDSETUP_MAKEPUBLIC, (int)eventData.ParentHWND);
                                ((IPromtWebFeatureEvent)eventData).SetCurrentResult(Resources.FEATURE_REQ_RES_OK);

                                // Appends the dictionary's UUID to the direction's first template,
                                // at the index equal to the template count.
                                IPromtTemplate template = pDirection.Templates.get_Template(0);
                                short nLastIndex = pDirection.Templates.Count;
                                template.AddDictionary(guidDict.ToString("B").ToUpper(), ref nLastIndex);
                                Marshal.ReleaseComObject(template);
                                ret = true;
                            }
                        }
                        Marshal.ReleaseComObject(setupClass);
                        CommonDefs.CoFreeUnusedLibraries();
                    }
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    ((IPromtWebFeatureEvent)eventData).SetCurrentResult(Resources.FEATURE_REQ_RES_FAIL);
                    CPromtWebFeatures.Logging(ce);
                }
                catch (Exception exp)
                {
                    CPromtWebFeatures.Logging(exp);
                }
            }


            return ret;
        }

        /// <summary>
        /// Reads the language ID value and returns it as decimal text, or an empty string when the
        /// key is missing or the value is 0.
        /// </summary>
        static String GetLocaleProduct()
        {
            String strLocaleID = "";

            RegistryKey PromtKey = Registry.LocalMachine.OpenSubKey(CommonDefs.PROMT_REG_KEY);
            if (null != PromtKey)
            {
                int iLocaleID = Convert.ToInt32(PromtKey.GetValue(CommonDefs.PROMT_LANG_ID, 0));
                strLocaleID = (0 != iLocaleID) ? iLocaleID.ToString() : "";
                PromtKey.Close();
            }

            return strLocaleID;
        }

        /// <summary>
        /// The low 16 bits of Id select the source code and the high 16 bits the target. Example:
        /// 0x00020001 gives source 1 "E" and target 2 "R", so "ER".
        /// </summary>
        static String GetDirectionByID(int Id)
        {
            Dictionary<String, String> mapLangCodes = new Dictionary<String, String>();
            mapLangCodes.Add(Convert.ToString(1), "E");
            mapLangCodes.Add(Convert.ToString(2), "R");
            mapLangCodes.Add(Convert.ToString(4), "G");
            mapLangCodes.Add(Convert.ToString(8), "F");
            mapLangCodes.Add(Convert.ToString(16), "I");
            mapLangCodes.Add(Convert.ToString(32), "S");
            mapLangCodes.Add(Convert.ToString(64), "P");
            mapLangCodes.Add(Convert.ToString(128), "U");
            mapLangCodes.Add(Convert.ToString(256), "L");

            String strSource = Convert.ToString((ushort)((Id & 0xFFFF)));
            String strTarget = Convert.ToString((ushort)(Id >> 16));
            string strDirection = "";

            try
            {
                // An ID absent from the map throws KeyNotFoundException, which is logged, and the
                // empty string is returned.
                strDirection = mapLangCodes[strSource] + mapLangCodes[strTarget];
            }
            catch (Exception exp)
            {
                CPromtWebFeatures.Logging(exp);
            }
            return strDirection;
        }

        /// <summary>
        /// Returns oldName when no dictionary with another UUID already has that title. Otherwise
        /// it renames and checks again by recursion. Example: "Base" clashes, so curNum 0 gives the
        /// prefixed name, curNum 1 adds "_1", and curNum 2 cuts after the last '_' and adds "_2".
        /// </summary>
        private static string UpdateDictName(IPromtCtlDictionaries pDicts, string oldName, string guidDict, int curNum)
        {
            try
            {            
                for (short position = 0; position < pDicts.Count; position++)
                {
                    IPromtCtlDictionary dict = pDicts.get_Dictionary(position);
                    // A dictionary with the same title and the same UUID is the one being
                    // installed and does not count as a clash.
                    if (0 == dict.Title.CompareTo(oldName)
                        && (0 != dict.UUID.CompareTo(guidDict)))
                    {
                        String newName = "";
                        // After 100 attempts the recursion stops and an empty string is returned.
                        if (100 != curNum)
                        {
                            if (curNum > 1)
                            {
                                oldName = oldName.Substring(0, oldName.LastIndexOf('_'));
                                oldName = String.Format("{0}_{1}", oldName, curNum);
                            }
                            else
                            {
                                oldName = 0 == curNum ? String.Format("PROMT_{0}", oldName) : String.Format("{0}_{1}", oldName, curNum);
                            }
                            newName = UpdateDictName(pDicts, oldName, guidDict, ++curNum);
                        }
                        return newName;
                    }
                }
            }
            catch (Exception exp)
            {
                // A failure while reading the collection is logged, and the name reached so far is
                // returned.
                CPromtWebFeatures.Logging(exp);
            }
            return oldName;
        }

        /// <summary>
        /// Reads the registry again on each call instead of using sLocaleID.
        /// </summary>
        private static bool DictLocaleByID(SDictLocaleInfo inf)
        {
            return inf.ID == GetLocaleProduct();
        }

        /// <summary>
        /// Linear search of the server directions by DirID; returns null when none matches.
        /// </summary>
        private static IPromtSvrDirection6 GetSvrDirection(long lDirID, IPromtWebFeatureData pData)
        {
            for (short position = 0; position < pData.PromtSvrDirections.Count; position++)
            {
                IPromtSvrDirection dir = pData.PromtSvrDirections.get_Direction(position);
                if (dir.DirID == lDirID)
                {
                    return (IPromtSvrDirection6)dir;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a temporary document for the client, takes the dictionaries of the direction
        /// whose DirID matches, and releases the document. Returns null when no direction matches.
        /// </summary>
        private static IPromtCtlDictionaries GetDictionariesByDirID(int iDirID, IPromtWebFeatureData pData)
        {
            IPromtCtlDictionaries pDicts = null;
            PromtCtlDocumentClass pDocument = new PromtCtlDocumentClass();
            pDocument.Initialize(pData.ClientName, null, null);

            for (
                    short position = 0;
                    position < ((IPromtCtlDirections)pDocument.Directions).Count;
                    position++)
            {
                if (((IPromtCtlDirections)pDocument.Directions).get_DirID(position) == iDirID)
                {
                    pDicts = ((IPromtCtlDirections)pDocument.Directions).get_Dictionaries(position);
                    break;
                }
            }

            Marshal.ReleaseComObject(pDocument);
            return pDicts;
        }
    }
}
