/*
 * Declares a handler signature that receives a task's result string and is hidden from COM.
 */
using System.Runtime.InteropServices;

namespace ObtaRen
{
	[ComVisible(false)]
		public delegate void CurrentStateResultEventHandler(string Result);

}
