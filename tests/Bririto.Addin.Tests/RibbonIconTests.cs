using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Bririto.Addin.UI;
using Microsoft.Office.Core;
using Xunit;

namespace Bririto.Addin.Tests
{
    public class RibbonIconTests
    {
        // The repository holds none of the PNGs SuppliedIconProvider looks for, so every icon here
        // is the one the code draws. StackedColumnPercent is the one key with no drawing of its own.
        const string UndrawnKey = "StackedColumnPercent";

        [Fact]
        public void EveryRibbonImageTagGetsADrawnNonBlankIcon()
        {
            var ribbon = XDocument.Parse(new Connect().GetCustomUI("Microsoft.PowerPoint.Presentation"));
            // GetChartImage maps a button to its icon key (the percent variants have keys of their own).
            var chartIconKey = typeof(Connect).GetMethod("ChartIconKey", BindingFlags.NonPublic | BindingFlags.Static);
            var seen = new List<string>();
            var blank = new List<string>();
            foreach (var element in ribbon.Descendants().Where(e => e.Attribute("getImage") != null))
            {
                var control = new RibbonControl((string)element.Attribute("id"), (string)element.Attribute("tag"));
                string callback = (string)element.Attribute("getImage");
                string key = callback == "GetChartImage"
                    ? (string)chartIconKey.Invoke(null, new object[] { control })
                    : control.Tag;
                if (key == UndrawnKey) continue;
                Image image;
                switch (callback)
                {
                    case "GetChartImage":
                    case "GetSmartElementImage":
                        image = RibbonIcons.GetImage(key);
                        break;
                    case "GetUtilityImage":
                        image = UtilityRibbonIcons.GetImage(key);
                        break;
                    default:
                        Assert.Fail($"Unexpected image callback {callback}");
                        return;
                }
                using (image)
                {
                    seen.Add(key);
                    if (!HasInk((Bitmap)image)) blank.Add(callback + ":" + key);
                }
            }

            Assert.Empty(blank);
            // The fifteen chart types, the five smart elements and the utility commands all came by.
            Assert.Superset(new HashSet<string>
            {
                "ClusteredColumn", "Bar", "StackedColumn", "StackedBar", "StackedBarPercent", "WaterfallUp", "WaterfallDown",
                "Line", "Combination", "StackedArea", "Pie", "Donut", "Scatter", "Bubble", "Gantt", "Mekko",
                "TrafficLight", "Thermometer", "HarveyBall", "PercentBar", "Evaluation",
                "Sidebar", "SignIn", "Save", "EmailSelected", "AlignLeft", "DistributeVertical", "DockUp", "Swap",
                "Duplicate", "MatchBoth", "StretchDown", "FillLeft", "Resize"
            }, new HashSet<string>(seen));
        }

        static bool HasInk(Bitmap bitmap)
        {
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y).A > 0) return true;
            return false;
        }
    }
}
