/*
 * Runs the internet update job. It asks the update service which GhostName is current for
 * ProductID and stops when that name equals UpdateID. Otherwise it checks that the user is an
 * administrator and that the logon object is local, and asks for confirmation. It then downloads
 * the package to a temp file, unpacks it and installs it through CUpdateFile using the dictionary
 * installer callbacks. Every step is reported to the owner as a title and a result, so the host's
 * events follow the job, and a success writes the new UpdateID and UpdateDate back into the owner.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using PROMTVER;
using ObtaRen.Properties;

namespace ObtaRen
{
    /// <summary>
    /// Internet updates: checks for a newer update, downloads and unpacks its package and installs
    /// its files and dictionaries. &lt;base&gt;/&lt;ProductID&gt; holds the GhostName of the newest
    /// update, whose package is &lt;base&gt;/&lt;GhostName&gt;.upd.
    /// </summary>
    internal class CUpdatesHandler : IPromtFeatureHandler
    {
        /// <summary>
        /// Supplies the settings and receives every progress report.
        /// </summary>
        private CPromtWebFeatures m_Owner;

        public CUpdatesHandler(CPromtWebFeatures owner)
        {
            m_Owner = owner;
        }

        /// <summary>
        /// Returns the GhostName of an update newer than UpdateID, or "" when there is none.
        /// Throws when the update service can't be asked.
        /// </summary>
        internal string CheckUpdate()
        {
            // Newer here means only different, because the trimmed reply is compared for equality
            // with UpdateID. If the reply is "U6" followed by a newline and UpdateID is "U5", the
            // result is "U6"; a reply of "U5" gives "".
            string strGhostName = CreateClient().DownloadString(GetUrl(m_Owner.ProductID)).Trim();
            return (strGhostName != m_Owner.UpdateID) ? strGhostName : "";
        }

        public void Run()
        {
            string strGhostName;
            // The check-failed and no-update messages show a box only for a forced check with
            // messages on; later messages box whenever ShowMessages is set.
            bool bShowCheck = m_Owner.ShowMessages && m_Owner.Forced;

            // Titles and results come in pairs: a title before each step, then OK or FAIL once it
            // ends.
            m_Owner.SetCurrentTitle(Resources.IU_REQ_UPDATE);
            try
            {
                strGhostName = CheckUpdate();
            }
            catch (Exception exp)
            {
                CPromtWebFeatures.Logging(exp);
                m_Owner.SetCurrentResult(Resources.FEATURE_REQ_RES_FAIL);
                m_Owner.ReportMessage(Resources.IU_UPDATE_CHECK_ERROR, Resources.IU_CAPTION, bShowCheck);
                return;
            }
            m_Owner.SetCurrentResult(Resources.FEATURE_REQ_RES_OK);
            if (0 == strGhostName.Length)
            {
                m_Owner.ReportMessage(Resources.IU_NEW_UPDATE_DOESNT_EXIST, Resources.IU_CAPTION, bShowCheck);
                return;
            }

            // A non-administrator is only told that an update exists.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                m_Owner.ReportMessage(Resources.IU_UPDATE_EXIST_NONADMIN_MESSAGE, Resources.IU_CAPTION, m_Owner.ShowMessages);
                return;
            }
            // Without a logon object this check is skipped; with one, the object must report that
            // it is local.
            if ((null != m_Owner.PromtLogon) && !((IPromt8Logon)m_Owner.PromtLogon).IsLocal())
            {
                m_Owner.ReportMessage(Resources.IU_UPDATE_EXIST_ADMIN_NOTSERVER, Resources.IU_CAPTION, m_Owner.ShowMessages);
                return;
            }
            // With ShowMessages off, the install goes ahead without asking.
            if (m_Owner.ShowMessages
                && (DialogResult.Yes != MessageBox.Show(Resources.IU_UPDATE_EXIST_ADMIN_MESSAGE, Resources.IU_CAPTION, MessageBoxButtons.YesNo)))
            {
                return;
            }

            // GetTempFileName creates the empty file now. The finally block deletes it whether the
            // download and install succeed or fail.
            string strPackage = Path.GetTempFileName();
            try
            {
                m_Owner.SetCurrentTitle(Resources.IU_DOWNLOADING_UPDATE);
                CreateClient().DownloadFile(GetUrl(strGhostName + ".upd"), strPackage);
                m_Owner.SetCurrentResult(Resources.FEATURE_REQ_RES_OK);

                m_Owner.SetCurrentTitle(Resources.IU_UNPACK_UPDATE);
                CUpdateFile updateFile = new CUpdateFile();
                if (!updateFile.Open(strPackage))
                {
                    // Failures become exceptions so that the single catch below reports them all
                    // the same way.
                    throw new InvalidDataException("Update package can't be unpacked: " + strGhostName);
                }
                m_Owner.SetCurrentResult(Resources.FEATURE_REQ_RES_OK);

                m_Owner.SetUpdateProgress(EPromtUpdateProgress.EPUP_Installing);
                // The callbacks must be set before InstallUpdates, which uses them for files and
                // dictionaries.
                updateFile.CopyFileFunct = CDictionaryInstaller.CopyFile;
                updateFile.ImportDictFunct = CDictionaryInstaller.ImportDictionary;
                if (!updateFile.InstallUpdates(m_Owner))
                {
                    throw new InvalidDataException("Update can't be installed: " + strGhostName);
                }

                // Reached only after InstallUpdates succeeds. The date is today's in the current
                // culture's short format, and the new UpdateID is what the next check compares
                // against.
                m_Owner.UpdateID = strGhostName;
                m_Owner.UpdateDate = DateTime.Today.ToShortDateString();
                m_Owner.SetUpdateInstalled(m_Owner.UpdateID, m_Owner.UpdateDate);
                m_Owner.SetUpdateProgress(EPromtUpdateProgress.EPUP_Installed);
                m_Owner.SetCurrentTitle(Resources.IU_SETUP_COMPLETED);
                if (m_Owner.ShowMessages)
                {
                    MessageBox.Show(Resources.IU_UPDATE_INSTALLED_MESSAGE, Resources.IU_CAPTION);
                }
            }
            catch (Exception exp)
            {
                // Events already raised stay raised; the progress state is reset to
                // EPUP_NotRunned.
                CPromtWebFeatures.Logging(exp);
                m_Owner.SetCurrentResult(Resources.FEATURE_REQ_RES_FAIL);
                m_Owner.ReportMessage(Resources.IU_UNKNOWN_ERROR, Resources.IU_CAPTION, m_Owner.ShowMessages);
                m_Owner.SetUpdateProgress(EPromtUpdateProgress.EPUP_NotRunned);
            }
            finally
            {
                File.Delete(strPackage);
            }
        }

        private static string GetUrl(string strName)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(CommonDefs.PROMT_REG_KEY);
            // The key is read on every call, and "/" is added between base and name, so base
            // "<UpdateURL>" and name "U6.upd" give "<UpdateURL>/U6.upd".
            return string.Format("{0}/{1}", key.GetValue(CommonDefs.PROMT_UPDATE_URL), strName);
        }

        private WebClient CreateClient()
        {
            WebClient client = new WebClient();
            // Proxy credentials are set only when a login is given; otherwise the client's default
            // proxy settings stand.
            if (!string.IsNullOrEmpty(m_Owner.ProxyLogin))
            {
                client.Proxy.Credentials = new NetworkCredential(m_Owner.ProxyLogin, m_Owner.ProxyPassw);
            }
            return client;
        }
    }
}
