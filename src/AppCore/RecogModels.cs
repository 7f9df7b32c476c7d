/*
 * Plain data holders for OCR table results. A table per page holds a header, rows and cell marks;
 * a per-page result wraps it with status flags; a batch report collects page results and counts.
 */
using System.Collections.Generic;

namespace TelsaTro.AppCore {
    public class CellMark {
        public int Row;
        public int Col;
        /// <summary>
        /// New marks default to the "suspect" type.
        /// </summary>
        public string Type = "suspect";
        public string Orig = "";
        public string New = "";
        public string Tip = "";
    }

    public class RecogTable {
        public int Page = 0;
        public string[] Header = new string[0];
        /// <summary>
        /// False for both a null and an empty header.
        /// </summary>
        public bool HasHeader { get { return Header != null && Header.Length > 0; } }
        public List<string[]> Rows = new List<string[]>();
        public List<string> Kinds = new List<string>();
        public List<string> Checks = new List<string>();
        public List<CellMark> Marks = new List<CellMark>();
    }

    public class PageOcrResult {
        public int Page;
        public bool Ok;
        public bool CacheHit;
        public bool Quota;
        public RecogTable Table;
        public List<string[]> RawRows;
        public string Error = "";
    }

    public class BatchReport {
        public int Total;
        public int Done;
        public int Failed;
        public int CacheHits;
        public int PeakConcurrency;
        /// <summary>
        /// The list references are readonly, but their contents can still be filled.
        /// </summary>
        public readonly List<int> FailedPages = new List<int>();
        public readonly List<PageOcrResult> Results = new List<PageOcrResult>();
    }
}
