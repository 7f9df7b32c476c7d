/*
 * Plain data holders for the weld calculator: WeldMatRow carries one sheet line as raw cell text
 * for CalcOne to parse, and WeldMatResult carries its outcome.
 */
namespace TelsaTro.AppCore
{
    public class WeldMatRow
    {
        public int RowNo = 0;       // 序号（0 = 分隔行）
        public string Series = "";
        public string Od = "";       // 外径
        public string WallStd = "";  // 壁厚规格
        public string WallText = ""; // 壁厚显示
        public string Material = ""; // 适用材质
        public string Process = "";  // 工艺
        public string Groove = "";   // 组对坡口
        public string C = "";        // C（钝边）
        public string Note = "";     // 备注
    }

    public class WeldMatResult
    {
        public bool Ok = false;
        public string Err = "";
        /// <summary>
        /// Weights are in kg rounded to three decimals; Delta is the resolved wall in mm.
        /// </summary>
        public double E32 = 0, E40 = 0, W20 = 0, Delta = 0;
        public string GrooveName = "";
        public double C = 0;
        public double Area = 0, W0 = 0;
    }
}
