using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Console.Controls.Panels;
using Core.SQL.QueryHelpers;

namespace Console.Controls.Views
{
    /// <summary>
    /// Results of a query run against several targets: one <see cref="SingleQueryResultView"/>
    /// per target, picked through the tabs of a <see cref="ResultNavigationPanel"/> on the left,
    /// which shows only when there is more than one target.
    /// </summary>
    public class MultipleQueryResultView : UserControl
    {
        private readonly ResultNavigationPanel _navigation;
        private readonly Panel _panelResults;
        private readonly Dictionary<QueryTarget, SingleQueryResultView> _views = new Dictionary<QueryTarget, SingleQueryResultView>();

        public MultipleQueryResultView()
        {
            _panelResults = new Panel();
            _panelResults.Dock = DockStyle.Fill;

            _navigation = new ResultNavigationPanel();
            _navigation.Dock = DockStyle.Left;
            _navigation.Width = 200;
            _navigation.GradientStart = Color.FromArgb(215, 230, 248);
            _navigation.GradientEnd = Color.FromArgb(161, 190, 228);
            _navigation.Visible = false;

            this.Controls.Add(_panelResults);
            this.Controls.Add(_navigation);
        }

        /// <summary>
        /// Removes every target's view.
        /// </summary>
        public void ClearResults()
        {
            _navigation.ClearResults();
            foreach (SingleQueryResultView view in _views.Values)
            {
                _panelResults.Controls.Remove(view);
                view.Dispose();
            }
            _views.Clear();
            _navigation.Visible = false;
        }

        /// <summary>
        /// Adds a view for each target not shown yet and brings every given target's view up to
        /// date; called again as targets complete.
        /// </summary>
        public void BuildResults(QueryTargetCollection targets)
        {
            if (targets == null)
                return;

            foreach (QueryTarget target in targets)
            {
                SingleQueryResultView view;
                if (!_views.TryGetValue(target, out view))
                {
                    view = new SingleQueryResultView();
                    view.Dock = DockStyle.Fill;
                    view.Visible = false;
                    _panelResults.Controls.Add(view);
                    _views[target] = view;
                    _navigation.AddView(view);
                }
                view.BuildResults(target);
            }
            _navigation.Visible = (_views.Count > 1);
            _navigation.RecalcRequired();
        }
    }
}
