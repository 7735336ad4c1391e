// Stand-in for the engine's logon type library (PROMTVER): the host's logon object.
namespace PROMTVER
{
    public interface IPromt8Logon
    {
        bool IsLocal();
    }

    /// <summary>
    /// The logon the host hands to IPromtWebFeatures.Initialize; it answers what it was created with.
    /// </summary>
    public class PromtLogonClass : PROMTOBJLib.CComStub, IPromt8Logon
    {
        private bool m_bLocal;

        public PromtLogonClass(bool bLocal)
        {
            m_bLocal = bLocal;
        }

        public bool IsLocal()
        {
            return m_bLocal;
        }
    }
}
