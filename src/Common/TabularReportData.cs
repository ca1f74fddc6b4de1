/*
 * Merges several per-device ReportData objects into one DataTable with a fixed column set, then
 * fills MultiDevicePeriodTotal on every row. The constructor builds the schema and copies the
 * start and end times from the first report. For periodic grouping it also builds one date-ordered
 * list of time-bin labels and hands it to each periodic report before merging that report's
 * GetAllReportData table. Rows are then grouped by TimeGroup, and the device totals in each group
 * are summed. Defining CODE_ANALYSIS lets the SuppressMessage attributes below take effect,
 * because that attribute is conditional on this symbol.
 */
#define CODE_ANALYSIS

namespace Reporting.StandardReports.Common
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using Reporting.Utilities.Common;

    /// <summary>
    /// Class for containing the report data
    /// </summary>
    public class TabularReportData
    {
        /// <summary>
        /// Constructor.  Intializes a single DataTable to hold the entire
        /// set of report data, even in cases where multiple devices are being
        /// reported
        /// </summary>
        /// <param name="singleDeviceReports">A ReportData object for each device being reported</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public TabularReportData(ReportData[] singleDeviceReports)
        {
            // An empty array gets past this check, and the index of element 0 below then throws.
            if (singleDeviceReports == null)
            {
                throw new ArgumentNullException("singleDeviceReports");
            }

            this.ReportData = new DataTable("ReportData") { Locale = CultureInfo.InvariantCulture };
            this.ReportData.Columns.Add("Device");
            this.ReportData.Columns.Add("Topic");
            this.ReportData.Columns.Add("TimeGroup");
            this.ReportData.Columns.Add("Time");
            this.ReportData.Columns.Add("Value");
            // Value and both total columns are typed as double so that the sums below can read
            // them with Field<double>.
            this.ReportData.Columns["Value"].DataType = typeof(double);
            this.ReportData.Columns.Add("Units");
            this.ReportData.Columns.Add("PeriodGrouping");
            this.ReportData.Columns.Add("DevicePeriodTotal");
            this.ReportData.Columns["DevicePeriodTotal"].DataType = typeof(double);
            this.ReportData.Columns.Add("MultiDevicePeriodTotal");
            this.ReportData.Columns["MultiDevicePeriodTotal"].DataType = typeof(double);

            // Only the first report supplies the time range; the others' times are ignored.
            this.DataStartTime = singleDeviceReports[0].DataStartTime;
            this.DataEndTime = singleDeviceReports[0].DataEndTime;

            var timeBins = new List<string>();
            // The first report alone decides whether bins are built, and each label must parse as
            // a date in the current culture or Parse throws.
            if (singleDeviceReports[0].PeriodGrouping == Grouping.Periodically)
            {
                // Create a list of labels where the order of the labels is based upon DateTime instead of alpha ordering.
                timeBins = singleDeviceReports.
                    SelectMany(rd => rd.Samples).
                    SelectMany(kv => kv.Value.Values).
                    SelectMany(lv => lv.Values).
                    Select(l => new Tuple<string, DateTimeOffset>(l.Identifier, DateTimeOffset.Parse(l.Identifier, CultureInfo.CurrentCulture))).
                    Distinct().
                    OrderBy(t => t.Item2.UtcDateTime).
                    Select(t => t.Item1).
                    ToList();
            }

            var deviceList = new HashSet<string>();
            foreach (ReportData rd in singleDeviceReports)
            {
                if (rd.PeriodGrouping == Grouping.Periodically)
                {
                    // Each report gets its own copy of the shared ordering.
                    rd.OrderedTimeBins = new List<string>(timeBins);
                }

                // Merge appends the rows, and by default it adds any columns this table lacks.
                this.ReportData.Merge(rd.GetAllReportData());

                // The set keeps one entry per device name, so repeated reports for a device are
                // summed only once per group.
                deviceList.Add(rd.Device);
            }

            // Compute combined device totals, i.e. the sum of the device totals
            // across all devices for each time group.
            foreach (var group in this.ReportData.AsEnumerable().GroupBy(r => new { TimeGroup = r.Field<string>("TimeGroup") }))
            {
                double multiDevicePeriodTotal = 0;
                foreach (var device in deviceList)
                {
                    if (string.IsNullOrEmpty(device))
                    {
                        continue;
                    }

                    // Only the first row for a device with a non-NaN total counts. If device A's
                    // first row holds 5 and device B's holds 3, the group total is 8.
                    var deviceRow = group.FirstOrDefault(r => r.Field<string>("Device") == device && !Double.IsNaN(r.Field<double>("DevicePeriodTotal")));
                    if (deviceRow != null)
                    {
                        multiDevicePeriodTotal += deviceRow.Field<double>("DevicePeriodTotal");
                    }
                }

                foreach (var dRow in group)
                {
                    // Every row in the group gets the same sum, including rows whose device name
                    // is empty.
                    dRow.SetField("MultiDevicePeriodTotal", multiDevicePeriodTotal);
                }
            }
        }

        public DataTable ReportData { get; private set; }

        public DateTimeOffset DataStartTime { get; set; }

        public DateTimeOffset DataEndTime { get; set; }
    }
}
