/*
 * Describes one PDF merge entry: file path, name, page count and page-range text.
 */
namespace TelsaTro.AppCore
{
    /// <summary>单个 PDF 文件条目：可选页段（如 1-3，5）。</summary>
    public class PdfMergeItem
    {
        public string Path = "";
        public string Name = "";
        public int Pages;
        public string Range = "";
    }
}
