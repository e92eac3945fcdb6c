// Stand-in for Revit's API (host not available here): the routing preference rules of a duct or pipe type, kept in memory by group.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> _rules =
            new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) =>
            _rules.TryGetValue(groupType, out var list) ? list.Count : 0;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            if (!_rules.TryGetValue(groupType, out var list) || index < 0 || index >= list.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No rule at index " + index + " in group " + groupType + ".");
            return list[index];
        }

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule) =>
            AddRule(groupType, rule, GetNumberOfRules(groupType));

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule, int index)
        {
            // A null rule throws System.ArgumentNullException in this stub, whereas Revit throws
            // its own Autodesk.Revit.Exceptions.ArgumentNullException.
            if (rule == null) throw new ArgumentNullException(nameof(rule));
            if (!_rules.TryGetValue(groupType, out var list)) _rules[groupType] = list = new List<RoutingPreferenceRule>();
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), rule);
        }

        public void RemoveRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            if (_rules.TryGetValue(groupType, out var list) && index >= 0 && index < list.Count) list.RemoveAt(index);
        }
    }
}
