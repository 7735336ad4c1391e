using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObtaRen.Properties;
using Xunit;

namespace ObtaRen.Tests
{
    public class UpdatesJobTests
    {
        const string MEDICAL_UUID = "{6C0E2B3A-7D18-4F59-9A2C-1B3D5E7F9A0B}";

        [Fact]
        public void Job_InstallsTheNewestUpdateOnce()
        {
            using (CTestInstall install = new CTestInstall())
            {
                string strNote = Path.Combine(install.Root, "note.txt");
                File.WriteAllText(strNote, "shared data");
                // The package's dictionary holds its UUID in lower case; the check on template.lst
                // below expects the installed line in upper case.
                string strDict = install.WriteDictionary(Path.Combine(install.Root, "medical.dct"), MEDICAL_UUID.ToLower());
                install.Publish("upd-1", new Dictionary<string, SFileInfo> {
                    { strNote, CTestInstall.CopiedFile(DateTime.Now) },
                    { strDict, CTestInstall.ImportedDictionary(CTestInstall.Locale("1049", "Medicina"), CTestInstall.Locale("1033", "Medical")) } });

                List<string> titles = new List<string>();
                List<string> installed = new List<string>();
                List<EPromtUpdateProgress> progress = new List<EPromtUpdateProgress>();
                CPromtWebFeatures features = install.CreateFeatures(titles);
                features.UpdateInstalled += (UpdateID, UpdateDate) => installed.Add(UpdateID);
                features.UpdateProgress += State => progress.Add(State);
                // Before installing, the published upd-1 is reported as available.
                Assert.True(features.GetUpdates);

                features.RunJob(EPromtWebJobType.EPWJT_IUpdates);

                Assert.Equal("shared data", File.ReadAllText(Path.Combine(install.Shared, "note.txt")));
                Dictionary<string, string> dict = ReadDictionary(Path.Combine(install.Direction, "medical.dct"));
                Assert.Equal(new[] { "Medical", "Medical terms", "(c) Medical" }, new[] { dict["title_w"], dict["remarks_w"], dict["copyright_w"] });
                // The package's dictionary has none of these four keys; the expected values are
                // the ones CTestInstall wrote into general.dct.
                Assert.Equal(new[] { "4711", "7", "20301231", "20260801" },
                    new[] { dict["LicNumber"], dict["Localize"], dict["ExpiresDate"], dict["SetupDate"] });
                Assert.Equal(MEDICAL_UUID, File.ReadAllLines(Path.Combine(install.Direction, "template.lst")).Last());
                Assert.Equal(new[] { "upd-1" }, installed);
                Assert.Equal(EPromtUpdateProgress.EPUP_Installed, progress.Last());
                Assert.Equal(Resources.IU_SETUP_COMPLETED, titles.Last());

                // Once upd-1 is installed it is no longer offered, and a second run reports that
                // no new update exists without raising UpdateInstalled again.
                Assert.False(features.GetUpdates);
                features.RunJob(EPromtWebJobType.EPWJT_IUpdates);
                Assert.Equal(Resources.IU_NEW_UPDATE_DOESNT_EXIST, titles.Last());
                Assert.Single(installed);
                // Releasing the controls after both runs must return 0.
                Assert.Equal(0, features.ReleaseCtls());
            }
        }

        [Fact]
        public void Job_RenamesADictionaryWhoseTitleIsTaken()
        {
            using (CTestInstall install = new CTestInstall())
            {
                // An installed dictionary already has the title Medical, which is also the 1033
                // name of the incoming one, so the installer is expected to write PROMT_Medical
                // instead.
                install.WriteDictionary(Path.Combine(install.Direction, "medical.dct"), MEDICAL_UUID, "title_w=Medical");
                string strDict = install.WriteDictionary(Path.Combine(install.Root, "medical2.dct"), "{7E1F3C4B-8A29-4B6A-8D3E-2C4F6A8B0C1D}");
                install.Publish("upd-2", new Dictionary<string, SFileInfo> {
                    { strDict, CTestInstall.ImportedDictionary(CTestInstall.Locale("1033", "Medical")) } });

                install.CreateFeatures(new List<string>()).RunJob(EPromtWebJobType.EPWJT_IUpdates);

                Assert.Equal("PROMT_Medical", ReadDictionary(Path.Combine(install.Direction, "medical2.dct"))["title_w"]);
            }
        }

        [Fact]
        public void Job_EndsAtTheCheck_WhenTheServiceCantBeAsked()
        {
            using (CTestInstall install = new CTestInstall())
            {
                List<string> titles = new List<string>();
                CPromtWebFeatures features = install.CreateFeatures(titles);

                // Nothing is published, so the update folder has no file named after the product;
                // GetUpdates is false and the job must stop after exactly two titles, the request
                // and the check error.
                Assert.False(features.GetUpdates);
                features.RunJob(EPromtWebJobType.EPWJT_IUpdates);

                Assert.Equal(new[] { Resources.IU_REQ_UPDATE, Resources.IU_UPDATE_CHECK_ERROR }, titles);
            }
        }

        [Fact]
        public void Job_LeavesTheUpdateToTheServer_WhenTheLogonIsNotLocal()
        {
            using (CTestInstall install = new CTestInstall())
            {
                string strNote = Path.Combine(install.Root, "note.txt");
                File.WriteAllText(strNote, "shared data");
                install.Publish("upd-3", new Dictionary<string, SFileInfo> { { strNote, CTestInstall.CopiedFile(DateTime.Now) } });
                List<string> titles = new List<string>();

                // A logon whose IsLocal returns false must get the title that leaves the update to
                // the server, and the note must not be copied into the shared folder.
                install.CreateFeatures(titles, false).RunJob(EPromtWebJobType.EPWJT_IUpdates);

                Assert.Equal(Resources.IU_UPDATE_EXIST_ADMIN_NOTSERVER, titles.Last());
                Assert.False(File.Exists(Path.Combine(install.Shared, "note.txt")));
            }
        }

        [Fact]
        public void CopyFile_KeepsANewerFileAndReplacesAnOlderOne()
        {
            using (CTestInstall install = new CTestInstall())
            {
                string strUpdate = Path.Combine(install.Root, "note.txt");
                string strShared = Path.Combine(install.Shared, "note.txt");
                File.WriteAllText(strUpdate, "update");
                File.WriteAllText(strShared, "installed");
                CPromtWebFeatures features = install.CreateFeatures(new List<string>());

                // An empty direction targets the shared folder. A date one day older than the
                // installed file leaves that file as it is, yet the call still returns true.
                Assert.True(CDictionaryInstaller.CopyFile(strUpdate, "", File.GetLastWriteTime(strShared).AddDays(-1), features));
                Assert.Equal("installed", File.ReadAllText(strShared));

                // A date one day newer than the installed file replaces its contents with the
                // update's.
                Assert.True(CDictionaryInstaller.CopyFile(strUpdate, "", File.GetLastWriteTime(strShared).AddDays(1), features));
                Assert.Equal("update", File.ReadAllText(strShared));
            }
        }

        private static Dictionary<string, string> ReadDictionary(string strPath)
        {
            // Splitting into at most two parts keeps a value that contains '=' whole; ToDictionary
            // throws if a key appears twice.
            return File.ReadAllLines(strPath).Select(strLine => strLine.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }
    }
}
