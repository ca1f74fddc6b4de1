/*
 * Builds the trend report's parameter form: the constructor creates the title, viewing period and
 * device-topic blocks with IDs and styles, CreateChildControls nests them into one panel, and
 * Validate checks every block.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Reporting.Utilities.Controls;
using Reporting.Utilities.Controls.Primitives;

namespace Reporting.StandardReports.Trend
{
    /* Used by the web application to render the report parameter settings UI.  */
    public class TrendControl : ControlBase
    {
        #region Controls

        public DeviceTopicTreeControl DeviceTopicsBlock;
        public Panel MainPanel;
        public ReportTitleControl ReportTitleBlock;
        public Panel TitleViewingPeriodContainer;
        public ViewingPeriodControl ViewingPeriodBlock;

        #endregion

        // Constructor
        public TrendControl(System.Guid reportInstanceId) : base(reportInstanceId)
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
            // Within this fixed 810px row the title sits left and the viewing period floats to the
            // right edge.
            TitleViewingPeriodContainer.Style.Add("width", "810px");
            TitleViewingPeriodContainer.Style.Add("margin-bottom", "15px");
        }

        protected override void CreateChildControls()
        {
            // The top-level collection is emptied so a rebuild starts with no children.
            Controls.Clear();
            AddEmbeddedResources();

            TitleViewingPeriodContainer.Controls.Add(ReportTitleBlock);

            // The aggregation label and drop-down stay hidden, leaving no aggregation choice on
            // this form.
            ViewingPeriodBlock.AggregationLabel.Visible = false;
            ViewingPeriodBlock.AggregationsDropDownList.Visible = false;
            TitleViewingPeriodContainer.Controls.Add(ViewingPeriodBlock);

            MainPanel.Controls.Add(TitleViewingPeriodContainer);
            MainPanel.Controls.Add(DeviceTopicsBlock);

            Controls.Add(MainPanel);

            // Setting this flag tells ASP.NET the children exist, so EnsureChildControls skips a
            // second build.
            ChildControlsCreated = true;
        }

        // Validation
        public override bool Validate(System.Collections.ObjectModel.Collection<string> errors)
        {
            // A null argument is swapped for a local list; the blocks can still record errors,
            // though the caller receives only the result.
            errors = errors ?? new System.Collections.ObjectModel.Collection<string>();

            // The bitwise & evaluates every validator, so all blocks report errors rather than
            // stopping at the first failure.
            return (ViewingPeriodBlock.Validate(errors)
                            & DeviceTopicsBlock.Validate(errors)
                            & ReportTitleBlock.Validate(errors));
        }
    }
}
