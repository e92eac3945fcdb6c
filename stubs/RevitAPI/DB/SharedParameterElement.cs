// Stand-in for Revit's API (host not available here): the element that stores a shared parameter of a document, found by its GUID.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }
}
