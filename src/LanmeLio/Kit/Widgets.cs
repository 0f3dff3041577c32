using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Which of the two optional renders a chart can draw.</summary>
    internal enum ChartKind { Line, Bars }

    /// <summary>
    /// Primary is member zero, so an unset ButtonKind means Primary.
    /// </summary>
    internal enum ButtonKind { Primary, Secondary, Link }
}
