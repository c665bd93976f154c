// Stand-in for the host's framework (Talnelio.Common.EcmExporterWizard): the base of a plug-in's options page.
using System;
using System.Windows.Forms;

namespace Talnelio.Common.EcmExporterWizard
{
    public class CustomOptionsWizardPanel : UserControl
    {
        /// <summary>Raised when the page asks the wizard to close the exporter.</summary>
        public event EventHandler CloseExporter;

        public virtual object GetExportParams() { return null; }
        public virtual void SetExportParams(object exportParams) { }
        public virtual bool IsValid() { return true; }
        public virtual void Loading() { }
        public virtual void Start() { }

        protected void RaiseCloseExporter(object sender, EventArgs e)
        {
            CloseExporter?.Invoke(sender, e);
        }
    }
}
