// Stand-in for Revit's API (host not available here): the session as seen by an application at start-up: keeps the tabs and panels it is given.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : new List<RibbonPanel>();
    }
}
