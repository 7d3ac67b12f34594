// Stand-in for the maker's new-version service, which cannot be reached from here: it never
// reports a newer version.
namespace MakerServices
{
    public sealed class VersionCheck
    {
        /// <summary>The newest version's text when it is newer than current, else null: always null.</summary>
        public string NewerVersion(string product, string current)
        {
            return null;
        }
    }
}
