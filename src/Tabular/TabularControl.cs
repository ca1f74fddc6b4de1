/*
 * Builds the report parameter form: the constructor creates the title, viewing period and
 * device-topic blocks with their IDs and styles, CreateChildControls nests them into one panel,
 * and Validate asks each block to check its input.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Reporting.Utilities.Controls;
using Reporting.Utilities.Controls.Primitives;

namespace Reporting.StandardReports.Tabular
{
    /* Used by the web application to render the report parameter settings UI.  */
    public class TabularControl : ControlBase
    {
        #region Controls

        public DeviceTopicTreeControl DeviceTopicsBlock;
        public Panel MainPanel;
        public ReportTitleControl ReportTitleBlock;
        public Panel TitleViewingPeriodContainer;
        public ViewingPeriodControl ViewingPeriodBlock;

        #endregion

        // Constructor
        public TabularControl(System.Guid reportInstanceId) : base(reportInstanceId)
        {
            MainPanel = new Panel {ID = "MainPanel"};

            ReportTitleBlock = new ReportTitleControl(reportInstanceId) {ID = "ReportTitleBlock"};
            ReportTitleBlock.Style.Add("display", "inline-block");

            ViewingPeriodBlock = new ViewingPeriodControl(reportInstanceId) {ID = "ViewingPeriodBlock"};
            ViewingPeriodBlock.Style.Add("display", "inline-block");
            ViewingPeriodBlock.Style.Add("float", "right");

            DeviceTopicsBlock = new DeviceTopicTreeControl(reportInstanceId, true, true)
            {
                ID = "DeviceTopicBlock",
                TopicMetadataFilters = new List<string>()
            };

            TitleViewingPeriodContainer = new Panel {ID = "TitleViewingPeriodContainer"};
            // The fixed 810px width gives the right-floated viewing period block an edge to sit
            // against, across from the title on one row.
            TitleViewingPeriodContainer.Style.Add("width", "810px");
            TitleViewingPeriodContainer.Style.Add("margin-bottom", "15px");
        }

        protected override void CreateChildControls()
        {
            // Clearing first makes each rebuild start from an empty top-level collection.
            Controls.Clear();
            AddEmbeddedResources();

            TitleViewingPeriodContainer.Controls.Add(ReportTitleBlock);

            // Both aggregation inputs are hidden, so this form offers no aggregation choice.
            ViewingPeriodBlock.AggregationLabel.Visible = false;
            ViewingPeriodBlock.AggregationsDropDownList.Visible = false;
            TitleViewingPeriodContainer.Controls.Add(ViewingPeriodBlock);

            MainPanel.Controls.Add(TitleViewingPeriodContainer);
            MainPanel.Controls.Add(DeviceTopicsBlock);

            Controls.Add(MainPanel);

            // Marks the tree as built so ASP.NET's EnsureChildControls does not run this method
            // again.
            ChildControlsCreated = true;
        }

        // Validation
        public override bool Validate(System.Collections.ObjectModel.Collection<string> errors)
        {
            // With a null argument the blocks still get a list to write into, but the caller then
            // sees only the boolean.
            errors = errors ?? new System.Collections.ObjectModel.Collection<string>();

            // Non-short-circuit & runs all three validators, so every block adds its messages even
            // after an earlier one fails.
            return (ViewingPeriodBlock.Validate(errors)
                            & DeviceTopicsBlock.Validate(errors)
                            & ReportTitleBlock.Validate(errors));
        }
    }
}
