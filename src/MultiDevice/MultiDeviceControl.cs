/*
 * Builds the parameter-entry form for one report instance. The constructor creates a title block,
 * a viewing-period block and a device/topic tree, all tied to the same report instance id, and
 * sets their IDs and inline styles. CreateChildControls then nests them: title and viewing period
 * share one row inside a fixed-width container, and the tree sits below it in the main panel.
 * Validate runs the three child validations against one error list.
 */
namespace Reporting.StandardReports.MultiDevice
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Web.UI;
    using Reporting.Utilities.Controls.Primitives;
    using Reporting.Utilities.Controls;
    using System.Web.UI.WebControls;

    public class MultiDeviceControl : ControlBase
    {
        public DeviceTopicTreeControl DeviceTopicsBlock;

        public Panel MainPanel;

        public ReportTitleControl ReportTitleBlock;

        public Panel TitleViewingPeriodContainer;

        public ViewingPeriodControl ViewingPeriodBlock;

        public MultiDeviceControl(Guid reportInstanceId)
            : base(reportInstanceId)
        {
            this.MainPanel = new Panel { ID = "MainPanel" };

            this.ReportTitleBlock = new ReportTitleControl(reportInstanceId) { ID = "ReportTitleBlock" };
            // Inline-block here, with inline-block plus float right on the viewing period, puts
            // the title and the period on one row inside the 810px container.
            this.ReportTitleBlock.Style.Add("display", "inline-block");

            this.ViewingPeriodBlock = new ViewingPeriodControl(reportInstanceId) { ID = "ViewingPeriodBlock" };
            this.ViewingPeriodBlock.Style.Add("display", "inline-block");
            this.ViewingPeriodBlock.Style.Add("float", "right");

            // The tree gets one metadata filter string, used as written, and two constructor flags
            // whose meaning lies in DeviceTopicTreeControl.
            this.DeviceTopicsBlock = new DeviceTopicTreeControl(reportInstanceId, true, false)
                                         {
                                             ID = "DeviceTopicBlock",
                                             TopicMetadataFilters = new List<string>
                                                                        {
                                                                            "CDM.MdName.APPLICATION|CDM.MdValue.CONSUMPTION"
                                                                        }
                                         };

            this.TitleViewingPeriodContainer = new Panel { ID = "TitleViewingPeriodContainer" };
            this.TitleViewingPeriodContainer.Style.Add("width", "810px");
            this.TitleViewingPeriodContainer.Style.Add("margin-bottom", "15px");
        }

        protected override void CreateChildControls()
        {
            // Clearing first means a repeated call rebuilds the tree of children instead of adding
            // the panels a second time.
            this.Controls.Clear();
            this.AddEmbeddedResources();

            this.TitleViewingPeriodContainer.Controls.Add(this.ReportTitleBlock);
            this.TitleViewingPeriodContainer.Controls.Add(this.ViewingPeriodBlock);
            this.MainPanel.Controls.Add(this.TitleViewingPeriodContainer);
            this.MainPanel.Controls.Add(this.DeviceTopicsBlock);
            this.Controls.Add(this.MainPanel);

            // Setting this tells ASP.NET the children exist, so EnsureChildControls will not call
            // this method again.
            ChildControlsCreated = true;
        }

        public override bool Validate(Collection<string> errors)
        {
            // A null argument is swapped for a fresh list so the child validators always get one;
            // messages then land only in that local list.
            errors = errors ?? new Collection<string>();

            // The non-short-circuit & runs all three validators, so each adds its messages even
            // after an earlier one fails; the result is true only when all three return true.
            return this.ViewingPeriodBlock.Validate(errors)
                & this.DeviceTopicsBlock.Validate(errors)
                & this.ReportTitleBlock.Validate(errors);
        }
    }
}
