using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using ObtaRen;
using PROMTVER;
using Xunit;

// The tests share the registry, the engine setting and CUpdateFile's temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObtaRen.Tests
{
    /// <summary>
    /// What an installation leaves, under a new temp folder: the registry values, the shared data
    /// folder, the engine folder with one direction and its general dictionary, and an update
    /// service folder reached through a file:// URL.
    /// </summary>
    class CTestInstall : IDisposable
    {
        public const int DIR_ID = 0x00020001;
        public const string PRODUCT_ID = "TEST";
        public readonly string Root;
        public readonly string Shared;
        public readonly string Direction;
        public readonly string Updates;

        public CTestInstall()
        {
            // A CUpdateFile left over from an earlier test deletes the shared temp folder when it is finalized
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Shared = Path.Combine(Root, "shared") + Path.DirectorySeparatorChar;
            Direction = Path.Combine(Root, "engine", DIR_ID.ToString());
            Updates = Path.Combine(Root, "updates");
            Directory.CreateDirectory(Shared);
            Directory.CreateDirectory(Direction);
            Directory.CreateDirectory(Updates);
            WriteDictionary(Path.Combine(Direction, "general.dct"), "{1D5F3A60-8C2B-4E97-A0B1-C3D4E5F60718}",
                "title_w=General", "LicNumber=4711", "Localize=7", "ExpiresDate=20301231", "SetupDate=20260801");
            File.WriteAllLines(Path.Combine(Direction, "template.lst"), new string[] { "{1D5F3A60-8C2B-4E97-A0B1-C3D4E5F60718}" });

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CommonDefs.PROMT_REG_KEY))
            {
                key.SetValue(CommonDefs.PROMT_LANG_ID, 1033);
                key.SetValue(CommonDefs.PROMT_UPDATE_URL, new Uri(Updates).AbsoluteUri);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CommonDefs.PROMT_DICT_ER_KEY))
            {
                key.SetValue(CommonDefs.PROMT_COM_DATA, Shared);
            }
            Environment.SetEnvironmentVariable("OBTAREN_ENGINE_DIR", Path.Combine(Root, "engine"));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// The object as a host creates it; its CurrentStateTitle events go into titles.
        /// </summary>
        public CPromtWebFeatures CreateFeatures(List<string> titles, bool bLocalLogon = true)
        {
            CPromtWebFeatures features = new CPromtWebFeatures();
            features.CurrentStateTitle += Title => titles.Add(Title);
            Assert.Equal(0, features.Initialize("PCDICTSetup", new PromtLogonClass(bLocalLogon), true));
            features.ProductID = PRODUCT_ID;
            return features;
        }

        public string WriteDictionary(string strPath, string strUUID, params string[] arrProps)
        {
            List<string> lines = new List<string> { "DirID=" + DIR_ID, "UUID=" + strUUID };
            lines.AddRange(arrProps);
            File.WriteAllLines(strPath, lines);
            return strPath;
        }

        /// <summary>
        /// Packs the files as the update strGhostName and makes it the product's newest.
        /// </summary>
        public void Publish(string strGhostName, Dictionary<string, SFileInfo> files)
        {
            CUpdateFile updateFile = new CUpdateFile();
            Assert.True(updateFile.ParseFileList(files));
            Assert.True(updateFile.Save(Path.Combine(Updates, strGhostName + ".upd")));
            File.WriteAllText(Path.Combine(Updates, PRODUCT_ID), strGhostName);
        }

        public static SFileInfo CopiedFile(DateTime dtLastModified)
        {
            return new SFileInfo { Direction = "", LastModified = dtLastModified };
        }

        public static SFileInfo ImportedDictionary(params SDictLocaleInfo[] arrLocales)
        {
            return new SFileInfo { Imported = true, Direction = DIR_ID.ToString(), LocaleInf = arrLocales };
        }

        public static SDictLocaleInfo Locale(string strID, string strName)
        {
            return new SDictLocaleInfo { ID = strID, Name = strName, Description = strName + " terms", Copyright = "(c) " + strName };
        }
    }
}
