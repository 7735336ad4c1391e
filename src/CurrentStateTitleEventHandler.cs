/*
 * Declares a handler signature that receives the current task title and is hidden from COM.
 */
using System.Runtime.InteropServices;

namespace ObtaRen
{
	[ComVisible(false)]

	public delegate void CurrentStateTitleEventHandler(string Title);

}
