// Small stand-in for the ReoGrid worksheet and its range/border types, written for this project:
// it holds only what ReportRender calls, plus the cell text, sizes and borders the control draws.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using unvell.ReoGrid.Graphics;

namespace unvell.ReoGrid
{
    public class Worksheet
    {
        internal const TextFormatFlags TextFlags = TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.TextBoxControl;
        private const float DefaultRowHeight = 20, DefaultColumnWidth = 70;

        private readonly ReoGridControl owner;
        internal readonly Dictionary<(int Row, int Col), string> Cells = new Dictionary<(int, int), string>();
        internal readonly List<float> RowHeights = new List<float>();
        internal readonly List<float> ColumnWidths = new List<float>();
        internal readonly List<(RangePosition Range, RangeBorderStyle Style)> Borders = new List<(RangePosition, RangeBorderStyle)>();

        internal Worksheet(ReoGridControl owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; }

        public int Rows => RowHeights.Count;

        public int Columns => ColumnWidths.Count;

        /// <summary>The cell's text as displayed, or null when the cell is empty.</summary>
        public string this[int row, int col] => Cells.TryGetValue((row, col), out var text) ? text : null;

        public void SetRows(int rows)
        {
            Resize(RowHeights, rows, DefaultRowHeight);
            foreach (var key in Cells.Keys.Where(k => k.Row >= rows).ToList()) Cells.Remove(key);
            owner.UpdateLayout();
        }

        public void SetCols(int cols)
        {
            Resize(ColumnWidths, cols, DefaultColumnWidth);
            foreach (var key in Cells.Keys.Where(k => k.Col >= cols).ToList()) Cells.Remove(key);
            owner.UpdateLayout();
        }

        public void SetRangeBorders(RangePosition range, BorderPositions positions, RangeBorderStyle style)
        {
            Borders.Add((range, style));
            owner.Invalidate();
        }

        /// <summary>Sets the row's height to fit its tallest text, wrapped to the column widths.</summary>
        public void AutoFitRowHeight(int row, bool byAction)
        {
            var height = TextRenderer.MeasureText("X", owner.Font).Height;
            for (var c = 0; c < Columns; c++)
                if (!string.IsNullOrEmpty(this[row, c]))
                    height = Math.Max(height, TextRenderer.MeasureText(this[row, c], owner.Font, new Size((int)ColumnWidths[c], int.MaxValue), TextFlags).Height);
            RowHeights[row] = height + 4;
            owner.UpdateLayout();
        }

        private static void Resize(List<float> sizes, int count, float size)
        {
            if (count < sizes.Count) sizes.RemoveRange(count, sizes.Count - count);
            while (sizes.Count < count) sizes.Add(size);
        }
    }

    public struct RangePosition
    {
        public RangePosition(int row, int col, int rows, int cols)
        {
            Row = row; Col = col; Rows = rows; Cols = cols;
        }

        public int Row { get; }
        public int Col { get; }
        public int Rows { get; }
        public int Cols { get; }

        internal bool Contains(int row, int col) => row >= Row && row < Row + Rows && col >= Col && col < Col + Cols;
    }

    public enum BorderPositions { All }

    public enum BorderLineStyle { Solid }

    public struct RangeBorderStyle
    {
        public SolidColor Color { get; set; }
        public BorderLineStyle Style { get; set; }
    }
}
