// Stand-in for Revit's API (host not available here): a ribbon panel that keeps its items.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any data other than PushButtonData gives a plain RibbonItem in this stub; Revit
            // returns the matching item type.
            var item = itemData is PushButtonData data ? new PushButton(data) : new RibbonItem(itemData.Name);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }
}
