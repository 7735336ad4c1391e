using System;
using System.Runtime.InteropServices;

namespace ObtaRen
{
	/// <summary>
	/// Registry names that the installation writes, and the COM runtime calls of the installer.
	/// </summary>
	internal static class CommonDefs
	{
		/// <summary>
		/// Ключ продукта в HKLM: язык продукта и адрес сервиса обновлений
		/// </summary>
		public const string PROMT_REG_KEY = @"SOFTWARE\Translator";
		public const string PROMT_LANG_ID = "LangID";
		public const string PROMT_UPDATE_URL = "UpdateURL";
		/// <summary>
		/// Ключ с общей папкой данных; её путь оканчивается разделителем
		/// </summary>
		public const string PROMT_DICT_ER_KEY = @"SOFTWARE\Translator\Dictionaries";
		public const string PROMT_COM_DATA = "CommonData";

		[DllImport("ole32.dll")]
		public static extern int CoGetClassObject(ref Guid rclsid, int dwClsContext, IntPtr pServerInfo, ref Guid riid, out IntPtr ppv);

		[DllImport("ole32.dll")]
		public static extern void CoFreeUnusedLibraries();
	}
}
