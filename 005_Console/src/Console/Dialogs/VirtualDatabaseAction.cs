/*
 * Int-backed set of user actions on a virtual database, with None at zero.
 */
using System;
using System.Windows.Forms;
using Core.Win32;
using Core.Exceptions;

namespace Console.Dialogs
{
	// Possible user actions
	public enum VirtualDatabaseAction : int
	{
		None,
		Create,
		Update,
		Remove,
		Reattach
	}
}
