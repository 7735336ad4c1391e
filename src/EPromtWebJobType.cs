/*
 * Lists job kinds with fixed values and a fixed COM GUID; -1 means undefined.
 */
using System.Runtime.InteropServices;

namespace ObtaRen
{
	[Guid("BEE66AFF-DA9C-4cf1-ADF8-671E4BD0062F")]
	public enum EPromtWebJobType
	{
		EPWJT_Undef		= -1,
		EPWJT_UpSell	= 0,
		EPWJT_ObtaRen	= 1,
		EPWJT_IUpdates	= 2
	}
}
