using System;
using System.Diagnostics;
using System.Windows.Forms;
using ObtaRen.Properties;

namespace ObtaRen
{
    /// <summary>
    /// The activation/renewal advert: asks while the trial runs or once it has ended, then opens
    /// ObtaRenUrl.
    /// </summary>
    internal class CObtaRenHandler : IPromtFeatureHandler
    {
        private CPromtWebFeatures m_Owner;

        public CObtaRenHandler(CPromtWebFeatures owner)
        {
            m_Owner = owner;
        }

        public void Run()
        {
            if (m_Owner.ShowMessages)
            {
                // TrialState 0: пробный период идёт, иначе он истёк
                string strAdvert = (0 == m_Owner.TrialState) ? Resources.OBTAREN_ACTIVATION_ADVERT : Resources.OBTAREN_EXPIRATION_ADVERT;
                if (DialogResult.Yes != MessageBox.Show(strAdvert, Resources.OBTAREN_CAPTION, MessageBoxButtons.YesNo))
                {
                    return;
                }
            }

            try
            {
                Process.Start(m_Owner.ObtaRenUrl);
            }
            catch (Exception exp)
            {
                CPromtWebFeatures.Logging(exp);
                m_Owner.ReportMessage(Resources.OBTAREN_BROWSER_LAUNCH_ERR, Resources.OBTAREN_CAPTION, m_Owner.ShowMessages);
            }
        }
    }
}
