/*
 * Builds ducts and duct fittings in memory for the area tests. Each one runs along +X from a start
 * point and carries a solid extruded from its cross-section. Duct and Fitting both call Extrusion,
 * which sweeps the closed loop from Profile along X for the given length. Sizes are in feet: a
 * round section uses w as its diameter, and an oval one is h tall with half-circle ends.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace PELBEZA.Tests
{
    /// <summary>Ducts along X built in memory, each with its profile extruded as its model geometry.</summary>
    internal static class DuctTestModel
    {
        /// <summary>
        /// Every call adds a new DuctType, so ducts in the same document never share a type.
        /// </summary>
        public static Duct Duct(Document doc, ConnectorProfileType shape, double w, double h, double length, XYZ start = null)
        {
            start = start ?? XYZ.Zero;
            var type = doc.AddElement(new DuctType { Name = shape + " duct", Shape = shape });
            var duct = Autodesk.Revit.DB.Mechanical.Duct.Create(doc, ElementId.InvalidElementId, type.Id, ElementId.InvalidElementId, start, start + new XYZ(length, 0, 0));
            // A round duct takes w as its diameter and ignores h.
            if (shape == ConnectorProfileType.Round) duct.Diameter = w;
            else { duct.Width = w; duct.Height = h; }
            // The extruded solid is what the metrics tests measure, so its size must agree with
            // the duct's width and height.
            duct.ModelGeometry = Extrusion(shape, start, w, h, length);
            return duct;
        }

        // A Duct Fittings instance along X, w by h and length long, with a rectangular connector at each end.
        public static FamilyInstance Fitting(Document doc, XYZ start, double w, double h, double length)
        {
            var fitting = doc.AddElement(new FamilyInstance { Name = "Transition", Category = Category.GetCategory(doc, BuiltInCategory.OST_DuctFitting), ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, start, w, h, length) });
            fitting.MEPModel = new MechanicalFitting(fitting);
            // The start connector is added first and the end connector second; the tests link
            // ducts through Lookup(0) and Lookup(1) in that order.
            foreach (double x in new[] { start.X, start.X + length })
            {
                var c = fitting.MEPModel.ConnectorManager.AddConnector(Domain.DomainHvac, ConnectorType.End, new XYZ(x, start.Y, start.Z));
                c.Shape = ConnectorProfileType.Rectangular; c.Width = w; c.Height = h;
            }
            return fitting;
        }

        public static GeometryElement Extrusion(ConnectorProfileType shape, XYZ start, double w, double h, double length) =>
            new GeometryElement(new GeometryObject[]
            {
                GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Profile(shape, start, w, h) }, XYZ.BasisX, length)
            });

        // The cross-section in the YZ plane at start: w wide (Y) and h high (Z); a round one has diameter w.
        private static CurveLoop Profile(ConnectorProfileType shape, XYZ start, double w, double h)
        {
            // P maps a (y, z) offset in the section plane to a point relative to start.
            XYZ P(double y, double z) => start + new XYZ(0, y, z);
            // A draws an arc of radius r centred at (cy, 0), measured from the +Y direction toward
            // +Z, between the angles from and to.
            Arc A(double cy, double r, double from, double to) => Arc.Create(P(cy, 0), r, from, to, XYZ.BasisY, XYZ.BasisZ);
            var curves = new List<Curve>();
            if (shape == ConnectorProfileType.Round)
            {
                // The full circle is made from two half-circles that meet end to end.
                curves.Add(A(0, w / 2, 0, Math.PI));
                curves.Add(A(0, w / 2, Math.PI, 2 * Math.PI));
            }
            else if (shape == ConnectorProfileType.Oval)
            {
                // For a 2 by 1 section, r = 0.5 and a = 0.5. The flat sides then run from y = -0.5
                // to 0.5, the caps reach out to y = ±1, and the perimeter is 2(w - h) + πh = 2 +
                // π.
                double r = h / 2, a = (w - h) / 2;
                // The curves go bottom side, right cap, top side, left cap, and each one ends
                // where the next begins, as a closed loop needs.
                curves.Add(Line.CreateBound(P(-a, -r), P(a, -r)));
                curves.Add(A(a, r, -Math.PI / 2, Math.PI / 2));
                curves.Add(Line.CreateBound(P(a, r), P(-a, r)));
                curves.Add(A(-a, r, Math.PI / 2, 3 * Math.PI / 2));
            }
            else
            {
                // The rectangle is centred on start and traced corner to corner from the
                // bottom-left, so the four lines form one continuous loop.
                curves.Add(Line.CreateBound(P(-w / 2, -h / 2), P(w / 2, -h / 2)));
                curves.Add(Line.CreateBound(P(w / 2, -h / 2), P(w / 2, h / 2)));
                curves.Add(Line.CreateBound(P(w / 2, h / 2), P(-w / 2, h / 2)));
                curves.Add(Line.CreateBound(P(-w / 2, h / 2), P(-w / 2, -h / 2)));
            }
            return CurveLoop.Create(curves);
        }
    }
}
