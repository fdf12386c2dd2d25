// Stand-in for the host's std::map<std::string, std::string>, which the host hands to
// LyncBridgePrivate.InitializeTranslatedStrings: a map ordered by key, as std::map is.
using System.Collections.Generic;

namespace std
{
    public class map : SortedDictionary<string, string>
    {
    }
}
