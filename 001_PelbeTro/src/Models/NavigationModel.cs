/*
 * Static page name and two parameter slots shared across the process; each assignment overwrites
 * them for every reader.
 */
namespace PelbeTro.Models
{
    public class NavigationModel
    {
        public static string PageName { get; set; }
        public static string Param1 { get; set; }
        public static string Param2 { get; set; }
    }
}
