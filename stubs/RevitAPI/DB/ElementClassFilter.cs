// Stand-in for Revit's API (host not available here): passes elements of a class.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; Inverted = inverted; }
        protected override bool Matches(Element element) => element != null && _type.IsInstanceOfType(element);
    }
}
