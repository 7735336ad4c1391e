using System.Runtime.InteropServices;
using PROMTOBJLib;

namespace ObtaRen
{
	/// <summary>
	/// Managed-only view of what the installers need from the object the host created.
	/// </summary>
	[ComVisible(false)]
	interface IPromtWebFeatureData
	{
		/// <summary>
		/// Имя клиента (PCTOURStarter или PCDICTSetup)
		/// </summary>
		string ClientName { get; }

		/// <summary>
		/// Установленные направления перевода
		/// </summary>
		IPromtSvrDirections PromtSvrDirections { get; }

		/// <summary>
		/// Компонент, хостящий данный (IPromt8Logon)
		/// </summary>
		object PromtLogon { get; }

		/// <summary>
		/// Родительское окно
		/// </summary>
		long ParentHWND { get; }
	}
}
