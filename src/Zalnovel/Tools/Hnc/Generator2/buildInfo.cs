/*
 * Exposes a fixed build identifier string through a static read-only property.
 */
namespace Zalnovel.Tools.Hnc.Generator2
{
    internal static class BuildInfo
    {
        static public string BuildId
        {
            get
            {
                return "20181126121309";
            }
        }
    }

}
