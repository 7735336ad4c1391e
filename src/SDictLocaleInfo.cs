namespace ObtaRen
{
	/// <summary>
	/// A value type, so copies do not share changes; string fields start as null when it is
	/// default-initialised.
	/// </summary>
	struct SDictLocaleInfo
	{
		/// <summary>
		/// Идентификатор локализации
		/// </summary>
		public string ID;
		/// <summary>
		/// Имя локализации
		/// </summary>
		public string Name;
		/// <summary>
		/// Copyright локализации
		/// </summary>
		public string Copyright;
		/// <summary>
		/// Описание локализации
		/// </summary>
		public string Description;

	}
}
