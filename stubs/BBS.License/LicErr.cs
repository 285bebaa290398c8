// Stand-in for the outside licence-key library (BBS.License): the load result codes 001 reads.
// Zero is success; the stand-in never returns it.
namespace BBS.License
{
    public enum LicErr
    {
        Ok = 0,
        InvalidKey = 1,
        Expired = 2
    }
}
