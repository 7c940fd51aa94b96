/*
 * Creates the two cell styles used for heading rows in generated sheets. Both use a bold 9-point
 * 宋体 font, thin borders on all four sides and vertical centring, and differ only in horizontal
 * alignment: left for one, centred for the other. Each call adds a new font and a new style to the
 * workbook that owns the given sheet and returns the style; nothing is cached between calls.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace PelvaRex.App.Cost.Quantity.Report
{
    class ReportCellStyle
    {
        /// <summary>
        /// 生成限额设计交底单房间明细表的楼层行样式
        /// </summary>
        /// <param name="sheet">Sheet对象</param>
        /// <returns>单元格样式</returns>
        public static ICellStyle GetRoomRowStyle(ISheet sheet)
        {
            // 创建单元格字体
            IFont font = sheet.Workbook.CreateFont();
            // 设置单元格字体
            font.FontName = "宋体";
            // 9 points; FontHeight would take twentieths of a point.
            font.FontHeightInPoints = 9;
            // Boldweight is a short, so the enum value is cast.
            font.Boldweight = (short)FontBoldWeight.Bold;
            // 创建单元格样式
            ICellStyle styleRoom = sheet.Workbook.CreateCellStyle();
            styleRoom.BorderTop = BorderStyle.Thin;
            styleRoom.BorderLeft = BorderStyle.Thin;
            styleRoom.BorderRight = BorderStyle.Thin;
            styleRoom.BorderBottom = BorderStyle.Thin;
            styleRoom.Alignment = HorizontalAlignment.Left;
            styleRoom.VerticalAlignment = VerticalAlignment.Center;
            // The font is attached to the style; both belong to the same workbook, the one that
            // owns the sheet passed in.
            styleRoom.SetFont(font);
            return styleRoom;
        }
        /// <summary>
        /// 生成限额设计交底单构件明细表的轴网行样式
        /// </summary>
        /// <param name="sheet">Sheet对象</param>
        /// <returns>单元格样式</returns>
        public static ICellStyle GetTypeRowStyle(ISheet sheet)
        {
            // 创建单元格字体
            IFont font = sheet.Workbook.CreateFont();
            // 设置单元格字体
            font.FontName = "宋体";
            font.FontHeightInPoints = 9;
            font.Boldweight = (short)FontBoldWeight.Bold;
            // 创建单元格样式
            ICellStyle styleGrid = sheet.Workbook.CreateCellStyle();
            styleGrid.BorderTop = BorderStyle.Thin;
            styleGrid.BorderLeft = BorderStyle.Thin;
            styleGrid.BorderRight = BorderStyle.Thin;
            styleGrid.BorderBottom = BorderStyle.Thin;
            // Horizontal centring is the only setting that differs from GetRoomRowStyle.
            styleGrid.Alignment = HorizontalAlignment.Center;
            styleGrid.VerticalAlignment = VerticalAlignment.Center;
            styleGrid.SetFont(font);
            return styleGrid;
        }
    }
}
