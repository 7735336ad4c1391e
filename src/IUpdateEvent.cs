using System.Runtime.InteropServices;

namespace ObtaRen
{
	/// <summary>
	/// Late-bound IDispatch event interface; hosts call methods by these DispIds, so the numbers
	/// must never change or be reused.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComVisible(true)]
	public interface IUpdateEvent
	{
		/// <summary>
		/// Устанавливает текущую задачу
		/// </summary>
		/// <param name="Title">Текущая задача</param>
		[DispId(46500)]
		void CurrentStateTitle(string Title);

		/// <summary>
		/// Устанавливает результат выполнения текущей задачи
		/// </summary>
		/// <param name="Result">Результат выполнения задачи</param>
		[DispId(46501)]
		void CurrentStateResult(string Result);

		/// <summary>
		/// Устанавливается по окончанию установки очередного обновления
		/// </summary>
		/// <param name="UpdateID">GhostName обновления</param>
		/// <param name="UpdateDate">Дата установки обновления</param>
		[DispId(46502)]
		void UpdateInstalled(string UpdateID, string UpdateDate);

		/// <summary>
		/// Определяет стадию установки обновления
		/// </summary>
		/// <param name="State">Текущее состояние</param>
		[DispId(46503)]
		void UpdateProgress(EPromtUpdateProgress State);
	}
}
