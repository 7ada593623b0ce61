/*
 * Holds the known areas with a sort rank each and turns an area name into a three-digit rank
 * string. Names not in the list rank 50, between the general areas and .NET.
 */
using System.Collections.Generic;

namespace VsGoToMarket
{
    class Areas
    {
        public const string Default = "Productivity";
        private const int _defaultOrder = 50;

        public static Dictionary<string, int> List = new Dictionary<string, int>()
        {
            { "Productivity", 1 },
            { "Copilot", 2 },
            { "Performance", 3 },
            { "Debugging", 4 },
            { "IDE", 5 },
            { "Desktop", 6 },
            { "Web", 7 },
            { "Gaming", 8 },
            { "Extensibility", 9 },
            { ".NET", 90 },
            { "C++", 91 },
        };

        public static string Order(string area)
        {
            var hasValue = List.TryGetValue(area, out int areaOrder);
            int order = hasValue ? areaOrder : _defaultOrder;
            // Padding keeps string sorting in numeric order: "Copilot" gives "002", an unknown
            // area "050".
            return order.ToString().PadLeft(3, '0');
        }
    }
}
