/*
 * Declares two callback signatures, kept out of COM, for update installation and progress
 * notifications.
 */
using System.Runtime.InteropServices;

namespace ObtaRen
{
	[ComVisible(false)]
	public delegate void UpdateInstalledEventHandler(string UpdateID, string UpdateDate);

	[ComVisible(false)]
	public delegate void UpdateProgressEventHandler(EPromtUpdateProgress eState);
}
