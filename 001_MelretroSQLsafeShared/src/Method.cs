/*
 * A delegate type for any action that takes no arguments and returns nothing.
 */
namespace Melretro.SQLsafe.Shared
{
	public delegate void Method();
}
