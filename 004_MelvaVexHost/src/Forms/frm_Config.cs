/*
 * Shows a fixed-size, two-tab window with signature-template options and a timestamp-service
 * address.
 */
namespace MelvaVex.Host.Forms
{
    public partial class frm_Config : MetroFramework.Forms.MetroForm
    {
        public frm_Config()
        {
            // Builds all the controls; no event handlers are attached here.
            InitializeComponent();
        }
    }
}
