/*
 * Design-time support for WizardNavigation. It lets the control take mouse input on the design
 * surface and offers an Add Page verb, which adds a new page to the enclosing WizardBaseDialog as
 * one undoable designer transaction.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.Drawing;
using Console.Dialogs;
namespace Console.Controls.Wizard
{
    public class WizardNavigationDesigner : ControlDesigner
    {
        #region GetHitTest()
        /// <summary>
        /// The point arrives in screen coordinates. Returning true hands the mouse to the control,
        /// so only an enabled navigation panel receives clicks.
        /// </summary>
        protected override bool GetHitTest(Point point)
        {
            WizardNavigation nav = this.Control as WizardNavigation;

            if (nav.Enabled && nav.ClientRectangle.Contains(nav.PointToClient(point)))
                return true;

            return false;
        }
        #endregion

        #region Verbs
        public override DesignerVerbCollection Verbs
        {
            get
            {
                DesignerVerb verb = new DesignerVerb("Add Page", new EventHandler(this.handleAddPage));

                return new DesignerVerbCollection(new DesignerVerb[] { verb });
            }
        }
        #endregion

        #region handleAddPage()
        /// <summary>
        /// Requires the control to sit inside a WizardBaseDialog, which is found by walking up the
        /// parent chain. The page is created through the designer host so that it is sited, and the
        /// change notifications around the edits let the designer record the dialog's new state
        /// before the transaction is committed.
        /// </summary>
        private void handleAddPage(Object sender, EventArgs e)
        {
            WizardBaseDialog dialog = null;
            for (System.Windows.Forms.Control c = this.Control.Parent; c != null && dialog == null; c = c.Parent)
                dialog = c as WizardBaseDialog;
            IDesignerHost host = this.GetService(typeof(IDesignerHost)) as IDesignerHost;
            IComponentChangeService change = this.GetService(typeof(IComponentChangeService)) as IComponentChangeService;
            DesignerTransaction transaction = host.CreateTransaction("Add Page");
            WizardPage page = host.CreateComponent(typeof(WizardPage)) as WizardPage;

            change.OnComponentChanging(dialog, null);

            dialog.Pages.Add(page);
            dialog.Controls.Add(page);
            dialog.ActivatePage(page);

            change.OnComponentChanged(dialog, null, null, null);

            transaction.Commit();
        }
        #endregion
    }
}
