// Stand-in for Revit's API (host not available here): one section of a schedule's table; the body answers from the schedule's rows, the header keeps the title and any text, rows and merges written to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class TableSectionData
    {
        private readonly TableData _table;
        private readonly Dictionary<(int Row, int Column), string> _text = new Dictionary<(int Row, int Column), string>();
        private readonly List<TableMergedCell> _merged = new List<TableMergedCell>();
        private int _insertedRows;

        internal TableSectionData(TableData table, SectionType sectionType)
        {
            _table = table;
            SectionType = sectionType;
        }

        internal SectionType SectionType { get; }
        private ScheduleDefinition Definition => _table.Definition;
        /// <summary>
        /// Always true in this stub, unlike Revit, where it turns false once the object is invalid.
        /// </summary>
        public bool IsValidObject => true;
        public bool HideSection { get; set; }

        public int NumberOfColumns => Math.Max(1, Definition.VisibleFields.Count);
        public int NumberOfRows => Rows().Count;
        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;

        private List<string[]> Rows()
        {
            var columns = NumberOfColumns;
            switch (SectionType)
            {
                case SectionType.Header:
                {
                    var rows = new List<string[]>();
                    int count = (Definition.ShowTitle ? 1 : 0) + _insertedRows;
                    for (int r = 0; r < count; r++) rows.Add(new string[columns]);
                    if (Definition.ShowTitle && rows.Count > 0) rows[0][0] = _table.Title();
                    foreach (var cell in _text)
                        if (cell.Key.Row < rows.Count && cell.Key.Column < columns) rows[cell.Key.Row][cell.Key.Column] = cell.Value;
                    return rows;
                }
                case SectionType.Body:
                {
                    var rows = new List<string[]>();
                    if (Definition.ShowHeaders) rows.Add(Definition.VisibleFields.Select(f => f.ColumnHeading ?? string.Empty).ToArray());
                    rows.AddRange(Definition.BodyRows());
                    return rows;
                }
                case SectionType.Summary:
                {
                    var rows = new List<string[]>();
                    if (Definition.ShowGrandTotalTitle || Definition.ShowGrandTotalCount)
                    {
                        var row = new string[columns];
                        row[0] = (Definition.ShowGrandTotalTitle ? Definition.GrandTotalTitle : string.Empty) +
                                 (Definition.ShowGrandTotalCount ? (Definition.ShowGrandTotalTitle ? ": " : string.Empty) + Definition.BodyRows().Count : string.Empty);
                        rows.Add(row);
                    }
                    return rows;
                }
                default:
                    return new List<string[]>();
            }
        }

        public string GetCellText(int row, int column)
        {
            var rows = Rows();
            if (row < 0 || row >= rows.Count || column < 0 || column >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is outside the section.");
            var merged = _merged.FirstOrDefault(m => m.Contains(row, column));
            if (merged != null) { row = merged.Top; column = merged.Left; }
            return rows[row][column] ?? string.Empty;
        }

        public void SetCellText(int row, int column, string text)
        {
            RequireHeader();
            if (row < 0 || row >= NumberOfRows || column < 0 || column >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The cell is outside the section.");
            _text[(row, column)] = text ?? string.Empty;
        }

        public bool AllowOverrideCellStyle(int row, int column) => SectionType == SectionType.Header;
        public bool CanInsertRow(int index) => SectionType == SectionType.Header && index >= FirstRowNumber && index <= LastRowNumber + 1;

        public void InsertRow(int index)
        {
            if (!CanInsertRow(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("A row cannot be inserted here.");
            var moved = _text.Where(c => c.Key.Row >= index).ToList();
            foreach (var cell in moved) _text.Remove(cell.Key);
            foreach (var cell in moved) _text[(cell.Key.Row + 1, cell.Key.Column)] = cell.Value;
            foreach (var m in _merged.Where(m => m.Top >= index)) { m.Top++; m.Bottom++; }
            _insertedRows++;
        }

        public bool CanRemoveRow(int index) => SectionType == SectionType.Header && index >= (Definition.ShowTitle ? 1 : 0) && index <= LastRowNumber;

        public void RemoveRow(int index)
        {
            if (!CanRemoveRow(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("This row cannot be removed.");
            foreach (var cell in _text.Where(c => c.Key.Row == index).ToList()) _text.Remove(cell.Key);
            var moved = _text.Where(c => c.Key.Row > index).ToList();
            foreach (var cell in moved) _text.Remove(cell.Key);
            foreach (var cell in moved) _text[(cell.Key.Row - 1, cell.Key.Column)] = cell.Value;
            _merged.RemoveAll(m => m.Top <= index && m.Bottom >= index);
            foreach (var m in _merged.Where(m => m.Top > index)) { m.Top--; m.Bottom--; }
            _insertedRows--;
        }

        public void MergeCells(TableMergedCell mergedCell)
        {
            RequireHeader();
            if (mergedCell == null || mergedCell.Top < 0 || mergedCell.Left < 0 || mergedCell.Bottom < mergedCell.Top || mergedCell.Right < mergedCell.Left ||
                mergedCell.Bottom >= NumberOfRows || mergedCell.Right >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The merged cell is outside the section.");
            _merged.RemoveAll(m => !(m.Bottom < mergedCell.Top || m.Top > mergedCell.Bottom || m.Right < mergedCell.Left || m.Left > mergedCell.Right));
            _merged.Add(new TableMergedCell(mergedCell.Top, mergedCell.Left, mergedCell.Bottom, mergedCell.Right));
        }

        public TableMergedCell GetMergedCell(int row, int column)
        {
            var m = _merged.FirstOrDefault(x => x.Contains(row, column));
            return m == null ? new TableMergedCell(row, column, row, column) : new TableMergedCell(m.Top, m.Left, m.Bottom, m.Right);
        }

        public void SetColumnWidth(int column, double width)
        {
            var fields = Definition.VisibleFields;
            if (column < 0 || column >= fields.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The column is outside the section.");
            if (width <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The width must be positive.");
            fields[column].GridColumnWidth = width;
            fields[column].SheetColumnWidth = width;
        }

        public double GetColumnWidth(int column)
        {
            var fields = Definition.VisibleFields;
            return column >= 0 && column < fields.Count ? fields[column].GridColumnWidth : 0.0;
        }

        private void RequireHeader()
        {
            if (SectionType != SectionType.Header)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only the header section of a schedule can be edited.");
        }
    }
}
