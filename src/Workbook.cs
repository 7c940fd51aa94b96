/*
 * Loads, creates and saves NPOI workbooks, using HSSF for the .xls format and XSSF for .xlsx.
 * SaveAs serializes the workbook into an NpoiMemoryStream and then copies that buffer to the file.
 */
using System;
using System.IO;

using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

namespace PelvaRex
{
    internal class Workbook
    {
        /// <summary>
        /// 获得WorkBook对象
        /// </summary>
        /// <param name="xlsFile">Excel文件的完全路径</param>
        /// <returns> WorkBook对象</returns>
        public static IWorkbook GetWorkbook(string xlsFile)
        {
            if (string.IsNullOrEmpty(xlsFile))
                return null;

            if (!File.Exists(xlsFile))
                return null;


            // The extension, not the file content, picks the reader. Any extension other than .xls
            // or .xlsx returns null, and the stream is closed once the workbook has been built.
            using (FileStream fileStream = new FileStream(xlsFile, FileMode.Open, FileAccess.Read))
            {
                IWorkbook xssWorkbook = null;
                string xlsFileExtension = Path.GetExtension(xlsFile).ToLower();

                switch (xlsFileExtension)
                {
                    case ".xls":
                        xssWorkbook = new HSSFWorkbook(fileStream);
                        break;
                    case ".xlsx":
                        xssWorkbook = new XSSFWorkbook(fileStream);
                        break;
                }

                return xssWorkbook;
            }
        }

        /// <summary>
        /// 创建一个空的IWorkbook
        /// </summary>
        /// <param name="workbookVer">指定Excel的版本</param>
        /// <returns>一个空的IWorkbook</returns>
        public static IWorkbook CreateWorkbook(WorkbookVersion workbookVer)
        {
            IWorkbook workbook = null;
            switch (workbookVer)
            {
                case WorkbookVersion.ver_2003:
                    workbook = new HSSFWorkbook();
                    break;
                case WorkbookVersion.ver_2007:
                    workbook = new XSSFWorkbook();
                    break;
            }

            return workbook;
        }

        /// <summary>
        /// 将Stream写入文件（防止因拒绝访问的异常）
        /// </summary>
        /// <param name="workbook">IWorkbook对象</param>
        /// <param name="xlsFile">Excel文件的完全路径 </param>
        public static void SaveAs(IWorkbook workbook, string xlsFile)
        {
            if (workbook == null || string.IsNullOrEmpty(xlsFile))
                return;

            string fileDir = Path.GetDirectoryName(xlsFile);

            if (!Directory.Exists(fileDir))
                return;

            using (var mstream = new NpoiMemoryStream())
            {
                // Write may close the stream it is given; with AllowClose false that Close is
                // ignored, so the buffer can still be read by WriteTo.
                mstream.AllowClose = false;
                workbook.Write(mstream);
                mstream.Flush();

                using (FileStream fvFileStream = new FileStream(xlsFile, FileMode.Create, FileAccess.Write))
                {
                    mstream.WriteTo(fvFileStream);
                }

                // Re-enabled before the using block ends, so its Dispose, which goes through
                // Close, really closes the stream.
                mstream.AllowClose = true;
            }
        }

        //将Stream写入文件（防止因拒绝访问的异常）
        public class NpoiMemoryStream : MemoryStream
        {
            public bool AllowClose { get; set; }

            public NpoiMemoryStream()
            {
                AllowClose = true;
            }

            public override void Close()
            {
                if (AllowClose)
                    base.Close();
            }
        }
    }
}
