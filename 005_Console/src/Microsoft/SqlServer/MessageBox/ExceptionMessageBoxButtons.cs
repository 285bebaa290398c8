/*
 * Defines an internal enum with a single button choice, YesNo, whose value is fixed at 4.
 */
namespace Microsoft.SqlServer.MessageBox
{
    internal enum ExceptionMessageBoxButtons
    {
        YesNo = 4,
    }
}
