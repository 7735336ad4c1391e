using System.Runtime.InteropServices;

namespace ObtaRen
{
	/// <summary>
	/// Managed-only contract; Run is expected to either start or finish the work cleanly.
	/// </summary>
	[ComVisible(false)]
	interface IPromtFeatureHandler
	{
		/// <summary>
		///	Начинает или завершает работу корректно
		/// </summary>
		void Run();
	}

}
