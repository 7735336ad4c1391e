using System.Runtime.InteropServices;

namespace ObtaRen
{
	/// <summary>
	/// Managed counterpart of IUpdateEvent: each method maps one to one onto a dispatch callback of
	/// the same purpose, so keep the two in step.
	/// </summary>
	[ComVisible(false)]
	interface IPromtWebFeatureEvent
	{
		/// <summary>
		/// Устанавливает текущую задачу
		/// </summary>
		/// <param name="Title">Текущая задача</param>
		void SetCurrentTitle(string Title);

		/// <summary>
		/// Устанавливает результат выполнения текущей задачи
		/// </summary>
		/// <param name="Result">Результат выполнения задачи</param>
		void SetCurrentResult(string Result);

		/// <summary>
		/// Устанавливается по окончанию установки очередного обновления
		/// </summary>
		/// <param name="UpdateID">GhostName обновления</param>
		/// <param name="UpdateDate">Дата установки обновления</param>
		void SetUpdateInstalled(string UpdateID, string UpdateDate);

		/// <summary>
		/// Определяет стадию установки обновления
		/// </summary>
		/// <param name="eState">Текущее состояние</param>
		void SetUpdateProgress(EPromtUpdateProgress eState);
	}

}
