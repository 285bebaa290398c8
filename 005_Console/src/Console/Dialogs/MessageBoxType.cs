/*
 * Int-backed enumeration of the message box kinds a dialog can show.
 */
using System;
using System.Windows.Forms;
using Core.Win32;


namespace Console.Dialogs
{
	public enum MessageBoxType : int 
	{ 
		Information, 
		Warning, 
		Error, 
		Question
	}
	
}
