/*
 * Ledger export outcome; its string fields start empty, not null, so reading them needs no null
 * check.
 */
namespace TelsaTro.AppCore
{
    /// <summary>台账导出结果。</summary>
    public class LedgerExportResult
    {
        public bool Ok;
        public int Rows;
        public string Code = "";
        public string Notice = "";
        public string Path = "";
        public string Error = "";
    }
}
