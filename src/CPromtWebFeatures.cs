/*
 * The COM object a host creates to run the web feature jobs. Initialize stores the client name and
 * logon object, creates the engine server and keeps its directions. Settings the host sets through
 * properties are read by the handlers, which RunJob picks by job type and which hold this object
 * as their owner. Handlers report back through the Set methods, and each of these raises the
 * matching IUpdateEvent event. ReleaseCtls releases the COM objects that Initialize obtained.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PROMTOBJLib;

namespace ObtaRen
{
    /// <summary>
    /// The object the host programs create: runs the web feature jobs and raises the IUpdateEvent
    /// events that tell the host how they go.
    /// </summary>
    [ComVisible(true)]
    [Guid("F300971B-E7AB-4955-BFF1-67E4E09E1819")]
    [ProgId("ObtaRen.CPromtWebFeatures")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IUpdateEvent))]
    public class CPromtWebFeatures : IPromtWebFeatures, IPromtWebFeatureEvent, IPromtWebFeatureData
    {
        /// <summary>
        /// One log shared by every instance in the temp folder; this code only appends to it and
        /// never truncates it.
        /// </summary>
        private static readonly string LOG_FILE = Path.Combine(Path.GetTempPath(), "ObtaRen.log");

        /// <summary>
        /// Kept only so that ReleaseCtls can release it.
        /// </summary>
        private PromtSvrClass m_Server;

        /// <summary>
        /// Each event is null until the host subscribes; the Set methods below invoke it with ?. so
        /// an unsubscribed event is skipped.
        /// </summary>
        public event CurrentStateTitleEventHandler CurrentStateTitle;
        public event CurrentStateResultEventHandler CurrentStateResult;
        public event UpdateInstalledEventHandler UpdateInstalled;
        public event UpdateProgressEventHandler UpdateProgress;

        // IPromtWebFeatures ///////////////////////////////////////////////////////
        public void RunJob(EPromtWebJobType eType)
        {
            // Any exception from a handler is logged and swallowed here. The host never sees a
            // failure from RunJob and learns the outcome only through the events.
            try
            {
                IPromtFeatureHandler handler;
                switch (eType)
                {
                    case EPromtWebJobType.EPWJT_UpSell:
                        // This handler reads no settings, so it gets no owner.
                        handler = new CUpSellHandler();
                        break;
                    case EPromtWebJobType.EPWJT_ObtaRen:
                        handler = new CObtaRenHandler(this);
                        break;
                    case EPromtWebJobType.EPWJT_IUpdates:
                        handler = new CUpdatesHandler(this);
                        break;
                    // Any value other than the three named job types runs the default handler,
                    // including an integer cast to the enum that has no name.
                    default:
                        handler = new CDefaultHandler(this);
                        break;
                }
                handler.Run();
            }
            catch (Exception exp)
            {
                Logging(exp);
            }
        }

        /// <summary>
        /// Returns 0 on success and 1 if any step throws. Values stored before the failing step
        /// stay set, so ClientName and PromtLogon keep their values even when creating the server
        /// fails.
        /// </summary>
        public int Initialize(string strClientName, object pUnk, bool bFirstInit)
        {
            try
            {
                ClientName = strClientName;
                PromtLogon = pUnk;
                m_Server = new PromtSvrClass();
                PromtSvrDirections = m_Server.Directions;
            }
            catch (Exception exp)
            {
                Logging(exp);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Directions are released before the server that produced them. Each field is cleared
        /// after release, so a second call finds nulls and only returns 0.
        /// </summary>
        public int ReleaseCtls()
        {
            if (null != PromtSvrDirections)
            {
                Marshal.ReleaseComObject(PromtSvrDirections);
                PromtSvrDirections = null;
            }
            if (null != m_Server)
            {
                Marshal.ReleaseComObject(m_Server);
                m_Server = null;
            }
            return 0;
        }

        /// <summary>
        /// Plain settings that the host sets before RunJob; the handlers read them through their
        /// owner.
        /// </summary>
        public bool ShowMessages { get; set; }
        public bool Forced { get; set; }
        public string ProductID { get; set; }
        public int TrialState { get; set; }
        /// <summary>
        /// The update check compares this value, and a successful install rewrites it together with
        /// UpdateDate.
        /// </summary>
        public string UpdateID { get; set; }
        public string UpdateDate { get; set; }
        public long ParentHWND { get; set; }
        public string ObtaRenUrl { get; set; }
        public string ProductsInfo { get; set; }
        public string ProxyLogin { get; set; }
        public string ProxyPassw { get; set; }

        /// <summary>
        /// True when the update service has an update newer than UpdateID.
        /// </summary>
        public bool GetUpdates
        {
            get
            {
                try
                {
                    // A throwaway handler is built only for its check; an empty GhostName means no
                    // update. A failed request or a missing registry key is logged and reads as
                    // false.
                    return new CUpdatesHandler(this).CheckUpdate().Length > 0;
                }
                catch (Exception exp)
                {
                    Logging(exp);
                    return false;
                }
            }
        }

        // IPromtWebFeatureData ////////////////////////////////////////////////////
        public string ClientName { get; private set; }
        /// <summary>
        /// Only Initialize and ReleaseCtls change it.
        /// </summary>
        public IPromtSvrDirections PromtSvrDirections { get; private set; }
        public object PromtLogon { get; private set; }

        // IPromtWebFeatureEvent ///////////////////////////////////////////////////
        public void SetCurrentTitle(string Title)
        {
            CurrentStateTitle?.Invoke(Title);
        }

        public void SetCurrentResult(string Result)
        {
            CurrentStateResult?.Invoke(Result);
        }

        public void SetUpdateInstalled(string UpdateID, string UpdateDate)
        {
            UpdateInstalled?.Invoke(UpdateID, UpdateDate);
        }

        public void SetUpdateProgress(EPromtUpdateProgress eState)
        {
            UpdateProgress?.Invoke(eState);
        }

        /// <summary>
        /// Sends the text as the current task and, when bShowBox is set, shows it in a box.
        /// </summary>
        internal void ReportMessage(string strText, string strCaption, bool bShowBox)
        {
            // The text always goes out as the current title; the box is shown only when bShowBox
            // is set.
            SetCurrentTitle(strText);
            if (bShowBox)
            {
                MessageBox.Show(strText, strCaption);
            }
        }

        // Журнал во временной папке: одна строка на запись
        internal static void Logging(string strMessage)
        {
            // Failures while writing are swallowed, so logging never throws into its callers. Each
            // entry is the local time, a space and the message.
            try
            {
                File.AppendAllText(LOG_FILE, string.Format("{0} {1}{2}", DateTime.Now, strMessage, Environment.NewLine));
            }
            catch
            {
            }
        }

        internal static void Logging(Exception exp)
        {
            // Only the exception's full type name and message are kept, without a stack trace.
            Logging(string.Format("{0}: {1}", exp.GetType().FullName, exp.Message));
        }
    }
}
