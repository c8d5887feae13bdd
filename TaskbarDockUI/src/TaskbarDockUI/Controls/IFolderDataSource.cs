/*
 * Declares a disposable source of folder entries with a root folder, an orderable list, update and
 * reload calls, and a change event.
 */
using System;
using System.Collections.Generic;

namespace TaskbarDockUI.Controls
{
		public delegate void FolderDataSourceChanged(IFolderDataSource DataSource);
	public interface IFolderDataSource : IDisposable
	{
		string GetRootFolder();
		List<string> GetList();

		void SetOrdering(List<string> ListOrdered);

		event FolderDataSourceChanged Changed;

		void Update();
		void Reload();
	}
}
