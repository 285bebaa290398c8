/*
 * Design-time support for a WizardPage. As a ParentControlDesigner it lets controls be dropped
 * onto the page, and it adds a single "Remove Page" verb. The verb's handler deletes the page
 * inside one designer transaction. A page hosted on a WizardBaseDialog is taken out of the
 * dialog's Pages and Controls between change notifications and then destroyed through the designer
 * host. A standalone page is only disposed.
 */
using System.Windows.Forms.Design;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Windows.Forms.Design.Behavior;

namespace Console.Controls.Wizard
{
    using Dialogs;

    public class WizardPageDesigner : ParentControlDesigner
    {
        #region Overrides ---------------------------------
        /// <summary>
        /// A new verb collection is built each time the getter is read.
        /// </summary>
        public override DesignerVerbCollection Verbs
        {
            get
            {
                DesignerVerbCollection verbs = new DesignerVerbCollection();

                verbs.Add(new DesignerVerb("Remove Page", new EventHandler(handleRemovePage)));

                return verbs;
            }
        }
        #endregion

        #region Event Handlers ----------------------------
        private void handleRemovePage(Object sender, EventArgs e)
        {
            WizardPage page = this.Control as WizardPage;

            IDesignerHost iDesignerHost = (IDesignerHost)GetService(typeof(IDesignerHost));
            IComponentChangeService iComponentChangeService = (IComponentChangeService)GetService(typeof(IComponentChangeService));

            // The transaction groups every step below into a single undoable designer action,
            // which ends with Commit.
            DesignerTransaction designerTransaction = iDesignerHost.CreateTransaction("Remove Page");

            if (page.Parent is WizardBaseDialog)
            {
                // The page is on our WizardBaseDialog
                WizardBaseDialog wizard = page.Parent as WizardBaseDialog;

                // The dialog is announced as changing before the page is taken out of its
                // collection and controls, and as changed afterwards, so the designer records the
                // change.
                iComponentChangeService.OnComponentChanging(wizard, null);

                // Remove it from the page collection
                wizard.Pages.Remove(page);

                // Remove it from our list of controls
                wizard.Controls.Remove(page);

                iComponentChangeService.OnComponentChanged(wizard, null, null, null);

                // Now destroy the page
                iDesignerHost.DestroyComponent(page);
            }
            else
            {
                // The page is standalone
                iComponentChangeService.OnComponentChanging(page, null);

                // Dispose the page
                page.Dispose();

                // For a page with no wizard parent, only the page itself is reported as changed
                // around the dispose.
                iComponentChangeService.OnComponentChanged(page, null, null, null);
            }

            // Commit is reached only when no step above throws.
            designerTransaction.Commit();
        }
        #endregion
    }
}
