/*
 * Names the three update stages (not run, installing, installed) with fixed values and a fixed COM
 * GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace ObtaRen
{
	[Guid("6BC99B7C-6D15-42df-AF7E-E2BC21AC0AEB")]

	public enum EPromtUpdateProgress
	{
		EPUP_NotRunned	= 0,
		EPUP_Installing = 1,
		EPUP_Installed	= 2
	}

}
