// Host example: does what a host program does with CPromtWebFeatures, after writing what an
// installed product leaves (registry values, shared data folder, the stand-in engine's folder).
//   Example.exe UpSell|ObtaRen|IUpdates|Undef [Name=Value ...]   (Name: an IPromtWebFeatures property)
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using ObtaRen;
using PROMTVER;

namespace ObtaRenExample
{
    static class Program
    {
        const int DIR_ID = 0x00020001; // E -> R
        const int LANG_ID = 1033;
        const string UPDATE_URL = "http://127.0.0.1:8731"; // the stand-in update server of README.md

        /// <summary>
        /// Prepares a product's traces under the temp folder and in HKLM, creates the object, sets
        /// the properties given on the command line, runs one job and prints the resulting UpdateID
        /// and UpdateDate. Writing HKLM requires write access to that hive.
        /// </summary>
        static int Main(string[] args)
        {
            string strWork = Path.Combine(Path.GetTempPath(), "ObtaRenExample");
            string strEngine = Path.Combine(strWork, "engine");
            // The folder name is the decimal text of DIR_ID, which is how the engine folder names
            // its direction folders.
            string strDirection = Path.Combine(strEngine, DIR_ID.ToString());
            // The trailing separator matches the CommonData path format that CommonDefs describes.
            string strShared = Path.Combine(strWork, "shared") + Path.DirectorySeparatorChar;

            Directory.CreateDirectory(strShared);
            Directory.CreateDirectory(strDirection);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CommonDefs.PROMT_REG_KEY))
            {
                key.SetValue(CommonDefs.PROMT_LANG_ID, LANG_ID);
                key.SetValue(CommonDefs.PROMT_UPDATE_URL, UPDATE_URL);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CommonDefs.PROMT_DICT_ER_KEY))
            {
                key.SetValue(CommonDefs.PROMT_COM_DATA, strShared);
            }
            // The engine folder code reads this variable to find where the directions live.
            Environment.SetEnvironmentVariable("OBTAREN_ENGINE_DIR", strEngine);
            string strGeneral = Path.Combine(strDirection, "general.dct");
            // Written only once, so a rerun keeps any values that earlier installs wrote back into
            // the file.
            if (!File.Exists(strGeneral))
            {
                const string GENERAL_UUID = "{5B2C0F7E-3A91-4C68-B0D4-7E19A2F6C835}";
                // The dictionary is written as name=value lines, the format that CEngine.ReadProps
                // parses, and its UUID is also listed in template.lst.
                File.WriteAllLines(strGeneral, new string[] { "DirID=" + DIR_ID, "UUID=" + GENERAL_UUID,
                    "title_w=General", "LicNumber=4711", "Localize=1", "ExpiresDate=20301231", "SetupDate=20260801" });
                File.WriteAllLines(Path.Combine(strDirection, "template.lst"), new string[] { GENERAL_UUID });
            }

            CPromtWebFeatures features = new CPromtWebFeatures();
            features.CurrentStateTitle += Title => Console.WriteLine("CurrentStateTitle: " + Title);
            features.CurrentStateResult += Result => Console.WriteLine("CurrentStateResult: " + Result);
            features.UpdateInstalled += (UpdateID, UpdateDate) => Console.WriteLine("UpdateInstalled: {0} {1}", UpdateID, UpdateDate);
            features.UpdateProgress += State => Console.WriteLine("UpdateProgress: " + State);
            // Initialize returns 0 on success. The logon object becomes PromtLogon, which the
            // update job casts to IPromt8Logon.
            if (0 != features.Initialize("PCTOURStarter", new PromtLogonClass(true), true))
            {
                Console.WriteLine("Initialize failed");
                return 1;
            }

            // Every argument after the job name sets one IPromtWebFeatures property by reflection
            // before the job runs. Convert.ChangeType turns the text into the property's type, so
            // TrialState=1 becomes the int 1 and ShowMessages=true the bool true.
            for (int i = 1; i < args.Length; i++)
            {
                int nPos = args[i].IndexOf('=');
                PropertyInfo prop = typeof(IPromtWebFeatures).GetProperty(args[i].Substring(0, nPos));
                prop.SetValue(features, Convert.ChangeType(args[i].Substring(nPos + 1), prop.PropertyType));
            }
            // The job name gets the EPWJT_ prefix, so IUpdates parses as EPWJT_IUpdates;
            // Enum.Parse throws for a name that has no member.
            features.RunJob((EPromtWebJobType)Enum.Parse(typeof(EPromtWebJobType), "EPWJT_" + args[0]));

            // These change only after a successful install; otherwise they print whatever was
            // passed in, or nothing.
            Console.WriteLine("UpdateID: " + features.UpdateID);
            Console.WriteLine("UpdateDate: " + features.UpdateDate);
            // ReleaseCtls returns 0, which becomes the exit code.
            return features.ReleaseCtls();
        }
    }
}
