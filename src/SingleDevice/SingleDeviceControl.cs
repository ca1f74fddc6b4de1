namespace Reporting.StandardReports.SingleDevice
{
    using System;
    using System.Collections.Generic;
    using System.Web.UI.WebControls;
    using Reporting.Utilities.Controls;
    using Reporting.Utilities.Controls.Primitives;
    using Reporting.Utilities.Helpers;

    /// <summary>
    /// A control that's used to gather from the user the report parameters for the Single Device report.
    /// </summary>
    public class SingleDeviceControl : ControlBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SingleDeviceControl" /> class.
        /// </summary>
        /// <param name="reportInstanceId">The report instance identifier.</param>
        public SingleDeviceControl(Guid reportInstanceId)
            : base(reportInstanceId)
        {
            // The controls are built in the constructor so that the report package can read and
            // set their values before CreateChildControls runs.
            this.MainPanel = new Panel { ID = "MainPanel" };
            this.ReportTitleBlock = new ReportTitleControl(reportInstanceId) { ID = "ReportTitleBlock" };
            this.ReportTitleBlock.Style.Add("display", "inline-block");
            this.ViewingPeriodBlock = new ViewingPeriodControl(reportInstanceId) { ID = "ViewingPeriodBlock" };
            this.ViewingPeriodBlock.Style.Add("display", "inline-block");
            // The title and viewing period sit side by side in the fixed-width container below.
            this.ViewingPeriodBlock.Style.Add("float", "right");
            // Deleted devices are kept in the tree. The metadata filter limits which topics are
            // offered.
            this.DeviceTopicsBlock = new DeviceTopicTreeControl(reportInstanceId, ignoreDeletedDevices: false, instantAvailability: true)
            {
                ID = "DeviceTopicBlock",
                TopicMetadataFilters = new List<string>() { "CDM.MdName.APPLICATION|CDM.MdValue.CONSUMPTION" }
            };

            this.TitleViewingPeriodContainer = new Panel { ID = "TitleViewingPeriodContainer" };
            this.TitleViewingPeriodContainer.Style.Add("width", "810px");
            this.TitleViewingPeriodContainer.Style.Add("margin-bottom", "15px");
        }

        /// <summary>
        /// Gets or sets the selected Single Device data block.
        /// </summary>
        public DeviceTopicTreeControl DeviceTopicsBlock;

        /// <summary>
        /// One Data block panel for Single Device data block selection.
        /// </summary>
        public Panel MainPanel;

        /// <summary>
        /// The selected Single Device report title block.
        /// </summary>
        public ReportTitleControl ReportTitleBlock;

        /// <summary>
        /// The container panel for the report title and viewing period blocks.
        /// </summary>
        public Panel TitleViewingPeriodContainer;

        /// <summary>
        /// One Data block panel for Single Device report viewing period block selection.
        /// </summary>
        public ViewingPeriodControl ViewingPeriodBlock;
        #endregion

        #region Embedded controls methods
        /// <summary>
        /// Create all child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Clearing first prevents duplicate children if this runs again.
            this.Controls.Clear();
            // Embedded resources are registered before the child controls are added.
            base.AddEmbeddedResources();

            this.TitleViewingPeriodContainer.Controls.Add(this.ReportTitleBlock);
            this.TitleViewingPeriodContainer.Controls.Add(this.ViewingPeriodBlock);
            this.MainPanel.Controls.Add(this.TitleViewingPeriodContainer);
            this.MainPanel.Controls.Add(this.DeviceTopicsBlock);
            this.Controls.Add(this.MainPanel);
                        
            // Marked explicitly so ASP.NET does not rebuild the tree.
            this.ChildControlsCreated = true;
        }

        /// <summary>
        /// Validation implementation for Single Device report
        /// </summary>
        /// <param name="errors">Error string returned from the control</param>
        /// <returns>Whether Single Device report can do in-memory validation</returns>
        public override bool Validate(System.Collections.ObjectModel.Collection<string> errors)
        {
            // A null collection is replaced so the child validators can always add to it, but
            // those messages do not reach the caller.
            errors = errors ?? new System.Collections.ObjectModel.Collection<string>();

            // Non-short-circuit & runs all three validators, so every error is collected even
            // after the first one fails.
            return this.ViewingPeriodBlock.Validate(errors) & this.DeviceTopicsBlock.Validate(errors) & this.ReportTitleBlock.Validate(errors);                
        }
        #endregion
    }
}
