/*
 * Internal enumeration of SQL Server versions, valued by major version number, with zero for
 * unknown.
 */
namespace Core.SQL
{
	internal enum SSVer_e
	{
		SS_Unknown = 0,
		SS_7 = 7,
		SS_2000 = 8,
		SS_2005 = 9,
		SS_2008 = 10
	}
}
