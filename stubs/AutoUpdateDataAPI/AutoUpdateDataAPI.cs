// Stand-in for the AutoUpdateDataAPI library, which is not in this code base and none of whose
// members the launcher calls: it only declares the namespace that App.xaml.cs imports.
namespace AutoUpdateDataAPI
{
    internal static class Namespace
    {
    }
}
