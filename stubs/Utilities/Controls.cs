// Stand-in for the reporting host's SDK (Reporting.Utilities.Controls): the parameter blocks that
// the report packages put on their entry forms, as plain ASP.NET Web Forms controls.
namespace Reporting.Utilities.Controls.Primitives
{
    using System;
    using System.Collections.ObjectModel;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary>
    /// A composite control that belongs to one report instance and validates what the user entered.
    /// </summary>
    public abstract class ControlBase : CompositeControl
    {
        private const string StyleSheetId = "ReportBlocksStyleSheet";

        protected ControlBase(Guid reportInstanceId)
        {
            ReportInstanceId = reportInstanceId;
        }

        public Guid ReportInstanceId { get; private set; }

        public abstract bool Validate(Collection<string> errors);

        /// <summary>
        /// Registers the blocks' stylesheet with the page, once, when the control is on a page with a head.
        /// </summary>
        protected void AddEmbeddedResources()
        {
            if (Page == null || Page.Header == null || Page.Header.FindControl(StyleSheetId) != null)
            {
                return;
            }

            Page.Header.Controls.Add(new LiteralControl("<style>.reportBlock { padding: 8px; border: 1px solid #ccc; }</style>") { ID = StyleSheetId });
        }
    }
}

namespace Reporting.Utilities.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Web.UI.WebControls;
    using Historian;
    using Reporting.Utilities.Controls.Primitives;

    public class ReportTitleControl : ControlBase
    {
        public const int MaximumTitleLength = 100;

        private readonly TextBox _title = new TextBox { ID = "ReportTitle" };

        public ReportTitleControl(Guid reportInstanceId)
            : base(reportInstanceId)
        {
            CssClass = "reportBlock";
        }

        public string ReportTitle
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        public override bool Validate(Collection<string> errors)
        {
            if (ReportTitle.Length <= MaximumTitleLength)
            {
                return true;
            }

            errors.Add(string.Format(CultureInfo.CurrentCulture, "The report title may have at most {0} characters.", MaximumTitleLength));
            return false;
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            Controls.Add(new Label { Text = "Report title " });
            Controls.Add(_title);
        }
    }

    public class ViewingPeriodControl : ControlBase
    {
        public const string CustomPeriod = "Custom";

        private readonly DropDownList _periods = new DropDownList { ID = "ViewingPeriod" };
        private readonly TextBox _startDate = new TextBox { ID = "StartDate" };
        private readonly TextBox _endDate = new TextBox { ID = "EndDate" };

        public ViewingPeriodControl(Guid reportInstanceId)
            : base(reportInstanceId)
        {
            CssClass = "reportBlock";
            _periods.Items.Add(new ListItem("Today", "Today"));
            _periods.Items.Add(new ListItem("Yesterday", "Yesterday"));
            _periods.Items.Add(new ListItem("Last 7 days", "Last7Days"));
            _periods.Items.Add(new ListItem("Custom", CustomPeriod));
            _periods.SelectedIndex = 0;

            AggregationLabel = new Label { ID = "AggregationLabel", Text = "Aggregation " };
            AggregationsDropDownList = new DropDownList { ID = "Aggregations" };
            AggregationsDropDownList.Items.Add(new ListItem("15 minutes", "FifteenMinute"));
            AggregationsDropDownList.Items.Add(new ListItem("Hourly", "Hour"));
            AggregationsDropDownList.Items.Add(new ListItem("Daily", "Day"));
            AggregationsDropDownList.Items.Add(new ListItem("Weekly", "Week"));
            AggregationsDropDownList.Items.Add(new ListItem("Monthly", "Month"));
            AggregationsDropDownList.Items.Add(new ListItem("Yearly", "Year"));
            AggregationsDropDownList.Items.Add(new ListItem("By interval", "ByInterval"));
            AggregationsDropDownList.SelectedIndex = 0;
        }

        public Label AggregationLabel { get; private set; }

        public DropDownList AggregationsDropDownList { get; private set; }

        /// <summary>
        /// The selected period's value. Setting it selects the period with that value, and leaves
        /// the selection alone otherwise.
        /// </summary>
        public string ViewingPeriod
        {
            get
            {
                return _periods.SelectedValue;
            }

            set
            {
                var period = _periods.Items.FindByValue(value ?? string.Empty);
                if (period != null)
                {
                    _periods.ClearSelection();
                    period.Selected = true;
                }
            }
        }

        /// <summary>
        /// What the providers read: the period and, for a custom one, its start and end
        /// ("Custom|start|end", invariant sortable dates).
        /// </summary>
        public string ViewingPeriodDateRangeFormula
        {
            get
            {
                return ViewingPeriod != CustomPeriod
                    ? ViewingPeriod
                    : string.Join("|", CustomPeriod, StartDate.ToString("s", CultureInfo.InvariantCulture), EndDate.ToString("s", CultureInfo.InvariantCulture));
            }
        }

        public DateTime StartDate
        {
            get { return ReadDate(_startDate); }
            set { _startDate.Text = value.ToString("s", CultureInfo.InvariantCulture); }
        }

        public DateTime EndDate
        {
            get { return ReadDate(_endDate); }
            set { _endDate.Text = value.ToString("s", CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The selected grouping's untranslated value. Setting it selects the item with that value,
        /// and leaves the selection alone otherwise.
        /// </summary>
        public string Aggregation
        {
            get
            {
                return AggregationsDropDownList.SelectedValue;
            }

            set
            {
                var item = AggregationsDropDownList.Items.FindByValue(value ?? string.Empty);
                if (item != null)
                {
                    AggregationsDropDownList.ClearSelection();
                    item.Selected = true;
                }
            }
        }

        public override bool Validate(Collection<string> errors)
        {
            if (ViewingPeriod != CustomPeriod || EndDate > StartDate)
            {
                return true;
            }

            errors.Add("The end of a custom viewing period must be after its start.");
            return false;
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            Controls.Add(new Label { Text = "Viewing period " });
            Controls.Add(_periods);
            Controls.Add(new Label { Text = " From " });
            Controls.Add(_startDate);
            Controls.Add(new Label { Text = " To " });
            Controls.Add(_endDate);
            Controls.Add(AggregationLabel);
            Controls.Add(AggregationsDropDownList);
        }

        private static DateTime ReadDate(TextBox box)
        {
            DateTime date;
            return DateTime.TryParse(box.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : default(DateTime);
        }
    }

    /// <summary>
    /// The devices and topics of the historian as two check lists. Deleted devices are left out
    /// when ignoreDeletedDevices is true; topics are limited to those whose metadata holds an entry
    /// of TopicMetadataFilters when it has entries. This stand-in always fills both lists at once,
    /// whatever instantAvailability says.
    /// </summary>
    public class DeviceTopicTreeControl : ControlBase
    {
        private readonly CheckBoxList _devices = new CheckBoxList { ID = "Devices" };
        private readonly CheckBoxList _topics = new CheckBoxList { ID = "Topics" };
        private readonly SampleHistorian _historian = SampleHistorian.Load();
        private List<string> _topicMetadataFilters = new List<string>();

        public DeviceTopicTreeControl(Guid reportInstanceId, bool ignoreDeletedDevices, bool instantAvailability)
            : base(reportInstanceId)
        {
            CssClass = "reportBlock";
            foreach (var device in _historian.Devices.Where(d => !(ignoreDeletedDevices && d.Deleted)))
            {
                _devices.Items.Add(new ListItem(device.Name, device.Id));
            }

            FillTopics();
        }

        public List<string> TopicMetadataFilters
        {
            get
            {
                return _topicMetadataFilters;
            }

            set
            {
                _topicMetadataFilters = value ?? new List<string>();
                FillTopics();
            }
        }

        public List<string> SelectedDeviceIds
        {
            get { return Checked(_devices).Select(i => i.Value).ToList(); }
        }

        public List<string> SelectedTopicIds
        {
            get { return Checked(_topics).Select(i => i.Value).ToList(); }
        }

        public List<string> SelectedDeviceNames
        {
            get { return Checked(_devices).Select(i => i.Text).ToList(); }
            set { Check(_devices, value); }
        }

        public List<string> SelectedTopicNames
        {
            get { return Checked(_topics).Select(i => i.Text).ToList(); }
            set { Check(_topics, value); }
        }

        public override bool Validate(Collection<string> errors)
        {
            var valid = true;
            if (SelectedDeviceIds.Count == 0)
            {
                errors.Add("Select at least one device.");
                valid = false;
            }

            if (SelectedTopicIds.Count == 0)
            {
                errors.Add("Select at least one topic.");
                valid = false;
            }

            return valid;
        }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            Controls.Add(new Label { Text = "Devices" });
            Controls.Add(_devices);
            Controls.Add(new Label { Text = "Topics" });
            Controls.Add(_topics);
        }

        private static IEnumerable<ListItem> Checked(ListControl list)
        {
            return list.Items.Cast<ListItem>().Where(i => i.Selected);
        }

        private static void Check(ListControl list, List<string> names)
        {
            foreach (ListItem item in list.Items)
            {
                item.Selected = names != null && names.Contains(item.Text);
            }
        }

        private void FillTopics()
        {
            _topics.Items.Clear();
            foreach (var topic in _historian.Topics.Where(t => _topicMetadataFilters.Count == 0 || t.Metadata.Intersect(_topicMetadataFilters).Any()))
            {
                _topics.Items.Add(new ListItem(topic.Name, topic.Id));
            }
        }
    }
}
