/*
 * Group box that paints entirely itself, double-buffered, to reduce flicker during redraws.
 */
using System.Windows.Forms;

namespace EmailAgentNetConfig
{
    internal class EvnenoDoubleBufferedGroupBox : GroupBox
    {
        public EvnenoDoubleBufferedGroupBox() : base()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.UserPaint, true);
        }
    }
}
