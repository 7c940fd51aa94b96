namespace PelvaRex
{
    /// <summary>
    /// Excel文件版本：ver_2003 为 .xls，ver_2007 为 .xlsx
    /// </summary>
    internal enum WorkbookVersion
    {
        ver_2003,
        ver_2007
    }
}
