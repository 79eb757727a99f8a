// Stand-in for MetroFramework (MetroModernUI, not served): the members that frm_Config and frm_SelectCert
// use, on plain WinForms controls.
using System.Windows.Forms;

namespace MetroFramework
{
    public enum MetroColorStyle
    {
        Default, Black, White, Silver, Blue, Green, Lime, Teal, Orange, Brown, Pink, Magenta, Purple, Red, Yellow
    }
}

namespace MetroFramework.Forms
{
    public class MetroForm : Form
    {
        public MetroColorStyle Style { get; set; }

        public bool Resizable
        {
            get { return FormBorderStyle == FormBorderStyle.Sizable; }
            set { FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle; }
        }
    }
}

namespace MetroFramework.Controls
{
    public class MetroTabControl : TabControl
    {
        public MetroColorStyle Style { get; set; }
        public bool UseSelectable { get; set; }
    }

    public class MetroTabPage : TabPage
    {
        public bool HorizontalScrollbarBarColor { get; set; }
        public bool HorizontalScrollbarHighlightOnWheel { get; set; }
        public int HorizontalScrollbarSize { get; set; }
        public bool VerticalScrollbarBarColor { get; set; }
        public bool VerticalScrollbarHighlightOnWheel { get; set; }
        public int VerticalScrollbarSize { get; set; }
    }
}
