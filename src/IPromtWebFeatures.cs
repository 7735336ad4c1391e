using System.Runtime.InteropServices;

namespace ObtaRen
{
	/// <summary>
	/// The fixed Guid is the COM identity of this interface; reordering or inserting members
	/// changes the vtable layout that hosts depend on.
	/// </summary>
	[Guid("2316C128-675A-43c0-A633-58509001D1B7")]
	public interface IPromtWebFeatures
	{
		/// <summary>
		/// Запускает задание
		/// </summary>
		/// <param name="eType">Тип задания</param>
		void RunJob([In]EPromtWebJobType eType);
		//-------------------------------------
 		/// <summary>
		///	Инициализирует объект. Загружает файлы, проверяет и т.д.
		/// </summary>
		/// <param name="strClientName">Clients name (PCTOURStarter or PCDICTSetup)</param>
		/// <param name="pUnk">Указатель на компонент, хостящий данный</param>
		/// <param name="bFirstInit">Флаг указывает на то что это является первой инициализаций или нет (при последующих - рестартах устанавливается в false)</param>
		int Initialize([In] string strClientName, [In, MarshalAs(UnmanagedType.IUnknown)] object pUnk, [In] bool bFirstInit);
		/// <summary>
		/// Закрывает форму установки и освобождает компоненты
		/// </summary>
		int ReleaseCtls();
		//-------------------------------------
		/// <summary>
		/// Отображается ли/скрывается ли форма
		/// </summary>
		bool ShowMessages{set;}
		/// <summary>
		/// Проверяются ли обновления/истек пробный период плохо/хорошо или истек маленько
		/// </summary>
		bool Forced{set;}
		/// <summary>
		/// ID текущего продукта
		/// </summary>
		string ProductID {get;set;}
		/// <summary>
		/// Состояние пробного периода
		/// </summary>
		int TrialState {get;set;}
		/// <summary>
		/// Есть ли обновления
		/// </summary>
		bool GetUpdates{get;}
		/// <summary>
		/// ID обновления
		/// </summary>
		string UpdateID{get;set;}
		/// <summary>
		/// Дата установки обновления
		/// </summary>
		string UpdateDate{get;set;}
		/// <summary>
		/// Родительское окно
		/// </summary>
		long ParentHWND{set;}
		/// <summary>
		/// URL для открытия адресов
		/// </summary>
		string ObtaRenUrl{get;set;}
		/// <summary>
		/// Информация о продуктах
		/// </summary>
		string ProductsInfo {get;set;}
		/// <summary>
		/// ProxyLogin
		/// </summary>
		string ProxyLogin {get;set;}
		/// <summary>
		/// ProxyPassw
		/// </summary>
		string ProxyPassw {get;set;}
	}
}
