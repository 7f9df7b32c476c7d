using System.Collections.Generic;
using TorvoFen;

namespace TelsaTro.AppCore
{
    /// <summary>An editable weld annotation of an AnnotationSession: a Weld bound to a parameter group.</summary>
    public class AppAnno : Weld
    {
        /// <summary>Id of the WeldParam group this weld takes its line number, spec, material, thickness and remark from.</summary>
        public string ParamId { get; set; }

        public static AppAnno FromWeld(Weld w, string paramId = null)
        {
            var a = new AppAnno { ParamId = paramId };
            if (w == null) return a;
            a.Id = w.Id; a.UniqueCode = w.UniqueCode; a.Page = w.Page; a.Num = w.Num;
            a.Prefix = w.Prefix; a.Suffix = w.Suffix; a.Remark = w.Remark; a.Spec = w.Spec;
            a.Material = w.Material; a.Thickness = w.Thickness; a.LineNumber = w.LineNumber;
            a.BorderStyle = w.BorderStyle; a.HasLeader = w.HasLeader;
            a.LeaderX = w.LeaderX; a.LeaderY = w.LeaderY; a.BubbleX = w.BubbleX; a.BubbleY = w.BubbleY;
            a.Size = w.Size; a.LineWidth = w.LineWidth; a.FontSize = w.FontSize;
            a.Color = w.Color; a.TextColor = w.TextColor; a.External = w.External;
            return a;
        }

        /// <summary>Deep copy, ParamId included.</summary>
        public AppAnno CloneAnno() { return FromWeld(this, ParamId); }
    }

    /// <summary>A weld-parameter group (线号/规格/材质/壁厚/备注) that welds refer to by ParamId.</summary>
    public class WeldParam
    {
        public string Id { get; set; } = "";
        public string LineNumber { get; set; } = "";
        public string Spec { get; set; } = "";
        public string Material { get; set; } = "";
        public string Thickness { get; set; } = "";
        public string Remark { get; set; } = "";
    }

    /// <summary>A straight-line annotation in page points.</summary>
    public class TalrolorLine
    {
        public string Id { get; set; } = "";
        public int Page { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Width { get; set; } = 3;
        public double Opacity { get; set; } = 1;
        public string Color { get; set; } = "#E60000";
    }

    /// <summary>A free shape annotation (rect, ellipse, arrow, cloud, polyline, text) in page points.</summary>
    public class TalrolorShape
    {
        public string Id { get; set; } = "";
        public int Page { get; set; }
        public string Type { get; set; } = "rect";
        public List<double[]> Points { get; set; } = new List<double[]>();
        public string Text { get; set; } = "";
        public string Color { get; set; } = "#E60000";
        public double Width { get; set; } = 3;
        public double Opacity { get; set; } = 1;
    }

    /// <summary>Displayed page size in points after crop box and rotation.</summary>
    public struct CloneSize
    {
        public double W;
        public double H;
        public int Rot;
    }

    /// <summary>Offset applied when cloning or migrating welds.</summary>
    public struct CloneOffset
    {
        public double Dx;
        public double Dy;
    }
}
