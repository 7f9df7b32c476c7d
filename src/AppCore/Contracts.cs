using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// OCR fallback that reads a bookmark label from a page rectangle (engine, visual, ONNX).
    public interface IBookmarkOcrFallback
    {
        bool Available { get; }
        string LastNoText { get; }
        string Label(string pdfPath, int pageOneBased, double[] rectPt);
    }

    /// Late-bound access to the current pdfcore client.
    public interface IPdfCoreClientProvider
    {
        IPdfCoreClient Core { get; }
    }
}
