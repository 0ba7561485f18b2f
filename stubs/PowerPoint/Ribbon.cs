// Stand-in for PowerPoint's ribbon host: the IRibbonUI it hands to an add-in's onLoad callback and the
// IRibbonControl it passes to the ribbon callbacks. It records what the add-in invalidates.
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public class RibbonUI : IRibbonUI
    {
        public List<string> Invalidated { get; } = new List<string>();

        public void Invalidate() => Invalidated.Add("*");
        public void InvalidateControl(string ControlID) => Invalidated.Add(ControlID);
    }

    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag)
        {
            Id = id;
            Tag = tag;
        }

        public string Id { get; }
        public string Tag { get; }
    }
}
