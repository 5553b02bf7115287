using System.Windows.Forms;

namespace renranex
{
    /// <summary>
    /// A fixed-size label as wide as a panel row. No AutoSize, so the Height that callers set
    /// stays, including 0 for a label hidden until its text arrives, and 40 for two lines.
    /// </summary>
    public class RegularLabel : Label
    {
        public RegularLabel()
        {
            AutoSize = false;
            Width = 440;
            Height = 20;
        }
    }
}
