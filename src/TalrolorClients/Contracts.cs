using System;
using System.Collections.Generic;

namespace TelsaTro.TalrolorClients
{
    /// Render/annotation kernel client (pdfannot_srv.exe or the in-process mock).
    public interface IPdfAnnotClient : IDisposable
    {
        /// <summary>
        /// Results are plain dictionaries; the tests read "ok" and "rc" from them.
        /// </summary>
        string LastError { get; }
        /// <summary>
        /// The tests expect "mock" or "real" here for the OCR client.
        /// </summary>
        string Backend { get; }
        /// <summary>
        /// A real client built over a missing kernel folder reports false here instead of being
        /// replaced by a mock.
        /// </summary>
        bool Available { get; }
        Dictionary<string, object> Open(string path);
        Dictionary<string, object> OpenLite(string path);
        Dictionary<string, object> PageSize(string path, int pageOneBased);
        Dictionary<string, object> Tile(string path, int pageOneBased, double scale, int x, int y, int w, int h, int quality);
        /// <summary>
        /// Optional arguments sit last so existing callers keep compiling.
        /// </summary>
        Dictionary<string, object> BatchTiles(string path, int pageOneBased, double scale, int quality, int tile, bool fast = true);
        Dictionary<string, object> RenderPage(string path, int pageOneBased, double scale, int quality);
        Dictionary<string, object> Render(string path, int pageOneBased, double scale, bool crop);
        Dictionary<string, object> RenderAnnots(string path, int pageOneBased, double scale, int quality);
        Dictionary<string, object> Annots(string path, int pageOneBased);
        Dictionary<string, object> CacheStat();
        void CloseDoc(string path);
    }

    /// PDF core kernel client (pdfcore.exe --resident or the in-process mock): save and licence status.
    public interface IPdfCoreClient : IDisposable
    {
        string LastError { get; }
        string Backend { get; }
        bool Available { get; }
        Dictionary<string, object> Ping();
        Dictionary<string, object> Open(string file, long baseLen = 0);
        Dictionary<string, object> Stat();
        /// <summary>
        /// The tests pass "full" as the mode; the mock refuses a payload whose scale is not numeric
        /// with rc 23.
        /// </summary>
        Dictionary<string, object> Save(string jsonFile, string outPath, string mode);
        Dictionary<string, object> SaveAppend(string jsonFile, string outPath);
        Dictionary<string, object> LicStatus();
        Dictionary<string, object> Close();
    }

    /// Table-OCR engine client (matocr_cpp.exe or the in-process mock).
    public interface IMatOcrClient : IDisposable
    {
        string LastError { get; }
        string Backend { get; }
        bool Available { get; }
        string Ready { get; }
        /// <summary>
        /// The mock answers the "table" kind with its fixture rows.
        /// </summary>
        Dictionary<string, object> Request(string kind, Dictionary<string, object> arg);
    }
}
