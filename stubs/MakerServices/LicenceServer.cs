// Stand-in for the maker's licence server, which cannot be reached from here: it refuses every
// licence, so the program's licence check fails and the program exits after its start.
namespace MakerServices
{
    public sealed class LicenceServer
    {
        /// <summary>Whether this machine holds a licence for the product: never.</summary>
        public bool IsLicensed(string product, string machine)
        {
            return false;
        }
    }
}
