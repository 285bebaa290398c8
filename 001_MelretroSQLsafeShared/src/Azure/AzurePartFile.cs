/*
 * Describes one blob byte range, where end is inclusive: end = start + length - 1.
 */
namespace Melretro.SQLsafe.Shared.Azure
{
    public class AzurePartFile
    {
        public string path;
        public long start;
        public long end;
        public long length;
    }
}
