using System;
using System.Windows.Forms;
using PDSETUPLib;

namespace ObtaRen {
	/// <summary>
	/// Information about a dictionary file and its import.
	/// </summary>
	internal struct SFileInfo {
		public string FileName;
		/// <summary>
		/// One entry per locale the dictionary covers; a struct copy shares this same array, so
		/// edits show through every copy.
		/// </summary>
		public SDictLocaleInfo[] LocaleInf;
		public bool Imported;
		public string Direction;
		/// <summary>
		/// Date when file was last modified
		/// </summary>
		public DateTime LastModified;
	}
}
