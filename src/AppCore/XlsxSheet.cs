/*
 * Holds one worksheet's name, defaulting to Sheet1, and its rows as string arrays.
 */
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    /// <summary>XLSX 工作表：名称与单元格行。</summary>
    public class XlsxSheet
    {
        public string Name = "Sheet1";
        public List<string[]> Rows = new List<string[]>();
    }
}
