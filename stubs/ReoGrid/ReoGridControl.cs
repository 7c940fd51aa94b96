// Small stand-in for the ReoGrid spreadsheet control (unvell.ReoGrid), written for this project:
// it holds only what ReportRender calls, loads an .xlsx through NPOI and draws the first sheet.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.SS.UserModel;
using unvell.ReoGrid.Events;

namespace unvell.ReoGrid
{
    public class ReoGridControl : ScrollableControl
    {
        private readonly List<Worksheet> worksheets = new List<Worksheet>();

        public ReoGridControl()
        {
            AutoScroll = true;
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        /// <summary>Raised by Load for each worksheet it creates.</summary>
        public event EventHandler<WorksheetCreatedEventArgs> WorksheetCreated;

        public bool Readonly { get; set; }

        public ContextMenuStrip SheetTabContextMenuStrip { get; set; }

        public IReadOnlyList<Worksheet> Worksheets => worksheets;

        private Worksheet currentWorksheet;

        /// <summary>The sheet drawn: the one set, else the first one.</summary>
        public Worksheet CurrentWorksheet
        {
            get => worksheets.Contains(currentWorksheet) ? currentWorksheet : worksheets.FirstOrDefault();
            set { currentWorksheet = value; UpdateLayout(); }
        }

        public Worksheet GetWorksheetByName(string name) => worksheets.FirstOrDefault(w => w.Name == name);

        /// <summary>Replaces the held sheets with those of the workbook: text as displayed, row heights, column widths.</summary>
        public void Load(string path)
        {
            IWorkbook book;
            using (var stream = File.OpenRead(path))
                book = WorkbookFactory.Create(stream);
            var formatter = new DataFormatter { UseCachedValuesForFormulaCells = true };
            worksheets.Clear();
            for (var i = 0; i < book.NumberOfSheets; i++)
            {
                var sheet = book.GetSheetAt(i);
                var rows = Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r)).ToList();
                var worksheet = new Worksheet(this, sheet.SheetName);
                worksheet.SetRows(rows.Count);
                worksheet.SetCols(Math.Max(0, rows.Select(r => (int)(r?.LastCellNum ?? 0)).DefaultIfEmpty().Max()));
                for (var r = 0; r < rows.Count; r++)
                {
                    // Points to pixels at 96 dpi.
                    worksheet.RowHeights[r] = (rows[r]?.HeightInPoints ?? sheet.DefaultRowHeightInPoints) * 96f / 72f;
                    foreach (var cell in rows[r]?.Cells ?? new List<ICell>())
                        worksheet.Cells[(r, cell.ColumnIndex)] = formatter.FormatCellValue(cell);
                }
                for (var c = 0; c < worksheet.Columns; c++)
                    worksheet.ColumnWidths[c] = (float)sheet.GetColumnWidthInPixels(c);
                worksheets.Add(worksheet);
                WorksheetCreated?.Invoke(this, new WorksheetCreatedEventArgs(worksheet));
            }
            book.Close();
            UpdateLayout();
        }

        internal void UpdateLayout()
        {
            var sheet = CurrentWorksheet;
            AutoScrollMinSize = sheet == null ? Size.Empty
                : new Size((int)sheet.ColumnWidths.Sum() + 1, (int)sheet.RowHeights.Sum() + 1);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var sheet = CurrentWorksheet;
            if (sheet == null) return;
            float y = AutoScrollPosition.Y;
            for (var r = 0; r < sheet.Rows; y += sheet.RowHeights[r++])
            {
                float x = AutoScrollPosition.X;
                for (var c = 0; c < sheet.Columns; x += sheet.ColumnWidths[c++])
                {
                    var rect = new Rectangle((int)x, (int)y, (int)sheet.ColumnWidths[c], (int)sheet.RowHeights[r]);
                    if (!rect.IntersectsWith(e.ClipRectangle)) continue;
                    TextRenderer.DrawText(e.Graphics, sheet[r, c], Font, rect, ForeColor, Worksheet.TextFlags);
                    // Cells outside any bordered range get light grid lines.
                    var color = sheet.Borders.Where(b => b.Range.Contains(r, c)).Select(b => b.Style.Color.Value).DefaultIfEmpty(Color.Gainsboro).Last();
                    using (var pen = new Pen(color))
                        e.Graphics.DrawRectangle(pen, rect);
                }
            }
        }
    }
}

namespace unvell.ReoGrid.Events
{
    public class WorksheetCreatedEventArgs : EventArgs
    {
        public WorksheetCreatedEventArgs(Worksheet worksheet) { Worksheet = worksheet; }

        public Worksheet Worksheet { get; }
    }
}

namespace unvell.ReoGrid.Graphics
{
    public struct SolidColor
    {
        public static readonly SolidColor Black = new SolidColor { Value = Color.Black };

        internal Color Value;
    }
}
