// Stand-in for Stephen Toub's DVR-MS toolkit (Toub.MediaCenter.Dvrms): 002/M71Converter.cs imports
// these namespaces but uses nothing from them. An internal type in each lets the namespace exist
// without declaring anything a caller could use.
namespace Toub.MediaCenter.Dvrms.Metadata
{
    internal static class NamespaceMarker
    {
    }
}

namespace Toub.MediaCenter.Dvrms.Conversion
{
    internal static class NamespaceMarker
    {
    }
}

namespace Toub.MediaCenter.Dvrms.Utilities
{
    internal static class NamespaceMarker
    {
    }
}
