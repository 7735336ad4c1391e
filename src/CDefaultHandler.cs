using ObtaRen.Properties;

namespace ObtaRen
{
    /// <summary>
    /// Handles a job of no known type: logs it and reports DEF_ERROR_HANDLER_MESSAGE.
    /// </summary>
    internal class CDefaultHandler : IPromtFeatureHandler
    {
        private CPromtWebFeatures m_Owner;

        public CDefaultHandler(CPromtWebFeatures owner)
        {
            m_Owner = owner;
        }

        public void Run()
        {
            CPromtWebFeatures.Logging("Undefined job");
            m_Owner.ReportMessage(Resources.DEF_ERROR_HANDLER_MESSAGE, "", m_Owner.ShowMessages);
        }
    }
}
