using System;
using System.Globalization;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;

namespace CadWallImport
{
    /// <summary>
    /// Сериализует геометрию/позицию элемента в каноническую строку с
    /// округлением до 0.0001 фута. Это даёт стабильный ключ для сравнения
    /// элементов между двумя разными документами (источник и хост),
    /// где одни и те же элементы в координатах могут отличаться на
    /// floating-point ошибки (1e-9 и т.п.).
    ///
    /// categoryId входит в ключ — одинаково расположенные элементы
    /// в разных категориях не должны схлопываться в одну запись.
    /// </summary>
    public static class GeometryKeys
    {
        /// <summary>
        /// All coordinates are snapped to steps of this size before they go into a key.
        /// </summary>
        private const double ToleranceFeet = 0.0001; // ≈ 0.03 мм

        private static string Q(double value)
        {
            // For example, 12.34567 ft / 0.0001 = 123456.7, which gives 123457. Two values match
            // only if they round to the same step.
            long round = (long)Math.Round(value / ToleranceFeet);
            // The invariant culture keeps the key text the same whatever the user's locale is.
            return round.ToString(CultureInfo.InvariantCulture);
        }

        private static string Key(XYZ p)
            => Q(p.X) + StringTable.CachedString990() + Q(p.Y) + StringTable.CachedString990() + Q(p.Z);

        /// <summary>
        /// Возвращает строку-ключ для позиции/геометрии элемента с учётом
        /// категории.
        ///
        /// Для Level: только Z уровня.
        /// Для Grid: два конца в мировых координатах.
        /// Для остальных: LocationPoint/LocationCurve/BoundingBox.
        ///
        /// Категория добавляется в начале ключа, чтобы элементы в разных
        /// категориях не схлопывались.
        /// </summary>
        public static string BuildGeometryKey(Element element, Transform xform)
        {
            try
            {
                // Категория идёт в начале ключа как разделитель.
                long categoryId;
                try
                {
                    // A null category uses InvalidElementId. If reading the id throws, 0 is used.
                    categoryId = ElementSelection.ToIdValue(element.Category != null
                        ? element.Category.Id
                        : ElementId.InvalidElementId);
                }
                catch
                {
                    categoryId = 0;
                }

                // Level — только Z
                var level = element as Level;
                if (level != null)
                {
                    // The elevation is placed at the origin so the transform's Z offset and
                    // rotation apply. Only the resulting Z goes into the key.
                    double z = xform.OfPoint(new XYZ(0, 0, level.Elevation)).Z;
                    return categoryId.ToString() + StringTable.CachedString1102() + Q(z);
                }

                // Грид — через Curve
                var grid = element as Grid;
                if (grid != null)
                {
                    var curve = grid.Curve;
                    // A grid with no curve falls through to the Location checks below.
                    if (curve != null)
                    {
                        var p0 = xform.OfPoint(curve.GetEndPoint(0));
                        var p1 = xform.OfPoint(curve.GetEndPoint(1));
                        return categoryId.ToString() + StringTable.CachedString1103() + Key(p0) + StringTable.CachedString771() + Key(p1);
                    }
                }

                var location = element.Location;

                // Order of checks: point location first, then curve location, then bounding box.
                var lp = location as LocationPoint;
                if (lp != null)
                {
                    var p = xform.OfPoint(lp.Point);
                    return categoryId.ToString() + StringTable.CachedString1104() + Key(p);
                }

                var lc = location as LocationCurve;
                if (lc != null)
                {
                    var curve = lc.Curve;
                    if (curve != null)
                    {
                        var p0 = xform.OfPoint(curve.GetEndPoint(0));
                        var p1 = xform.OfPoint(curve.GetEndPoint(1));
                        // Grids and location curves share this key format; the category id at the
                        // front keeps them apart.
                        return categoryId.ToString() + StringTable.CachedString1103() + Key(p0) + StringTable.CachedString771() + Key(p1);
                    }
                }

                // Фоллбек — bounding box в мировых координатах
                var bbox = element.get_BoundingBox(null);
                if (bbox != null)
                {
                    var box = WallSplitting.WallSplitter3.TransformBox(bbox, xform);
                    return categoryId.ToString() + StringTable.CachedString1105() + Key(box.Min) + StringTable.CachedString771() + Key(box.Max);
                }

                // Null means no key could be built, both here and after any exception, so callers
                // must handle null.
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
