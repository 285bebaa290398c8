using System;
using System.Windows.Forms;
using Core.Drawing;
using Core.Collections;
using Core.Crypto;
using Core.Data;
using Core.Thread;
using Core.Registry;
using Core.SQLSafe;
using SQLvdbConsole.db;
using Core.Win32;
using Core.Exceptions;

namespace Console.Dialogs
{
	// Possible user actions
	public enum VirtualDatabaseAction : int
	{
		/// <summary>
		/// None is zero, the default for an unset action; inserting members before the end
		/// renumbers the later ones.
		/// </summary>
		None,
		Create,
		Update,
		Remove,
		Reattach
	}
}
