/*
 * Parses a text file of paired code/value lines into label groups, each holding a layer, caption,
 * family and point list. ReadGroups walks the pairs with a small state machine. One code controls
 * sections and another sets a section header. A group opens only for a matching value inside a
 * header flagged by headerIsDistLab. CommitIfAny closes the open group, removes incomplete and
 * marker points, and keeps the group only if it passes the layer, caption and point checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;
using PELBEZA.Models;
using App.Resources;

namespace Alignment
{
    /// <summary>
    /// 从 DWG 交换文本中读取标注分组。
    /// </summary>
    internal static class LabelFileReader
    {
        /// <summary>
        /// Mutable accumulator for one group; Layer, Family and Caption keep only the first value
        /// seen while their length is zero.
        /// </summary>
        internal sealed class LabelGroup
        {
            public string Layer = StringTable.cv();
            public string Caption = StringTable.cv();
            public string Family = StringTable.cv();
            public readonly List<CadLabelPoint> Points = new List<CadLabelPoint>();
        }

        /// <summary>
        /// 按 UTF-8 读取成对的组码/值行。
        /// </summary>
        internal static List<LabelGroup> ReadGroups(string cassdwgtxt, string label2D)
        {
            var list = new List<LabelGroup>();
            try
            {
                // BOM detection may override the UTF-8 default; the using closes the file even
                // when an exception jumps to the catch.
                using (var sr = new StreamReader(cassdwgtxt, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                {
                    string currentHeader = null;
                    LabelGroup cur = null;
                    bool headerIsDistLab = false;
                    string line0;
                    // Each iteration consumes a code line and then a value line; a trailing code
                    // line with no value ends the loop.
                    while ((line0 = sr.ReadLine()) != null)
                    {
                        string line1 = sr.ReadLine();
                        if (line1 == null)
                            break;

                        string code = line0.Trim();
                        string val = line1.Trim();
                        // One value clears the header without committing, another commits and
                        // resets both header flags, and any other value commits the open group and
                        // may open a new one.
                        if (code == StringTable.StringAt659())
                        {
                            if (val == StringTable.GetStringAt1525())
                                currentHeader = null;
                            else if (val == StringTable.GetStringAt1526())
                            {
                                CommitIfAny(list, ref cur, label2D);
                                headerIsDistLab = false;
                                currentHeader = null;
                            }
                            else
                            {
                                CommitIfAny(list, ref cur, label2D);
                                if (headerIsDistLab && val == StringTable.GetStringAt1527())
                                    cur = new LabelGroup();
                            }
                            continue;
                        }

                        // The header is taken only from the first matching pair after it was
                        // cleared.
                        if (code == StringTable.GetStringAt1528() && currentHeader == null)
                        {
                            currentHeader = val;
                            headerIsDistLab = val == StringTable.GetStringAt1529();
                            continue;
                        }

                        // Pairs outside an open group are ignored.
                        if (cur == null)
                            continue;

                        if (code == StringTable.GetStringAt1530())
                        {
                            if (cur.Family.Length == 0)
                                cur.Family = val;
                        }
                        else if (code == StringTable.GetStringAt1531())
                        {
                            if (cur.Layer.Length == 0)
                                cur.Layer = val;
                        }
                        else if (code == StringTable.GetStringAt1532())
                        {
                            if (!IsIinport(val) && cur.Caption.Length == 0)
                                cur.Caption = val;
                        }
                        else if (code == StringTable.GetStringAt1533())
                        {
                            // An X value starts a point with a NaN Y, so a later Y pair can be
                            // matched to it.
                            cur.Points.Add(new CadLabelPoint(ParseDouble(val), double.NaN));
                        }
                        else if (code == StringTable.GetStringAt1534())
                        {
                            // A Y fills only the latest point, and only while its Y is still NaN;
                            // for example X=5, Y=7, Y=9 gives a single point (5,7).
                            if (cur.Points.Count > 0)
                            {
                                var last = cur.Points[cur.Points.Count - 1];
                                if (double.IsNaN(last.Y))
                                    last.Y = ParseDouble(val);
                            }
                        }
                    }

                    CommitIfAny(list, ref cur, label2D);
                }
            }
            catch
            {
                // 读取失败时返回已解析的结果
            }

            // Exceptions are swallowed, so the caller gets the groups committed before the
            // failure, and a group open at that moment is lost.
            return list;
        }

        /// <summary>
        /// Always resets cur to null through the ref parameter, whether or not the group is kept.
        /// </summary>
        private static void CommitIfAny(List<LabelGroup> list, ref LabelGroup cur, string label2D)
        {
            if (cur == null)
                return;

            var cleanPoints = new List<CadLabelPoint>();
            foreach (var p in cur.Points)
            {
                if (!double.IsNaN(p.Y) && !IsParserMarkerPoint(p))
                    cleanPoints.Add(p);
            }

            cur.Points.Clear();
            cur.Points.AddRange(cleanPoints);

            // A null or empty label2D accepts every layer; otherwise layers compare
            // case-insensitively.
            bool layerMatch = string.IsNullOrEmpty(label2D)
                || string.Equals(cur.Layer, label2D, StringComparison.OrdinalIgnoreCase);
            if (layerMatch && cur.Caption.Length > 0 && cur.Points.Count > 0)
                list.Add(cur);

            cur = null;
        }

        private static bool IsParserMarkerPoint(CadLabelPoint p)
        {
            // True when both |X| and |Y| are within 1e-9 of 1, so (1,-1) is removed while (1,2) is
            // kept.
            return Math.Abs(Math.Abs(p.X) - 1.0) < 1e-9 && Math.Abs(Math.Abs(p.Y) - 1.0) < 1e-9;
        }

        private static bool IsIinport(string lastTag)
        {
            // Null or empty values, values ending in one table suffix, or values equal to one
            // table entry are never used as a caption.
            if (string.IsNullOrEmpty(lastTag))
                return true;
            if (lastTag.EndsWith(StringTable.GetStringAt1535(), StringComparison.Ordinal))
                return true;
            if (lastTag == StringTable.GetStringAt1536())
                return true;
            return false;
        }

        private static double ParseDouble(string s)
        {
            double v;
            // Invariant culture with NumberStyles.Float: "12.5" and "1e3" parse, while "12,5"
            // fails and yields NaN.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return double.NaN;
            return v;
        }
    }
}
