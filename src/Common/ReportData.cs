namespace Reporting.StandardReports.Common
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;

    using Reporting.Utilities.Common;

    /// <summary>
    /// Container for snapshot, counter and message count data
    /// </summary>
    [DataContract(Namespace = "Providers.Reporting.Common")]
    [DataObject(true)]
    public class ReportData
    {
        /// <summary>
        /// Gets or sets Cumulative Topic (topics that need to be rolled up cumulatively not by the selected aggregation method
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        [DataMember]
        public HashSet<string> CumulativeTopics;

        /// <summary>
        /// Gets or sets the time bins
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public List<string> OrderedTimeBins { get; set; }

        /// <summary>
        /// Gets or sets the time bin granularity (day, week, month, or year)
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public Grouping PeriodGrouping { get; private set; }

        /// <summary>
        ///   Gets or sets Topics.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public Dictionary<string, string> Topics { get; set; }

        /// <summary>
        ///   Gets or sets Units for the topics.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [DataMember]
        public Dictionary<string, string> Units { get; set; }

        /// <summary>
        ///   Gets or sets Device.
        /// </summary>
        [DataMember]
        public string Device { get; set; }

        /// <summary>
        ///   Gets or sets Selected aggregation methods from UI
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [DataMember]
        public Dictionary<string, AggregationMethod> AggregationMethods { get; set; }

        /// <summary>
        /// Gets or sets the time series samples for each curve in the graph.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        [DataMember]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public Dictionary<string, Dictionary<string, LabeledValueSeries>> Samples { get; set; }

        /// <summary>
        /// Gets or sets the start time of the sample data
        /// </summary>
        [DataMember]
        public DateTimeOffset DataStartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time of the sample data
        /// </summary>
        [DataMember]
        public DateTimeOffset DataEndTime { get; set; }

        /// <summary>
        /// Data Roll up based on the selected aggregation method. If All is selected average is used.
        /// </summary>
        /// <param name="series">Current time bin</param>
        /// <param name="aggregationMethod">Aggregation method</param>
        /// <param name="isCumulative">true if a cumulative rollup is called for</param>
        /// <returns>Associated value of the computed time bin</returns>
        internal static double GetRollupData(LabeledValueSeries series, AggregationMethod aggregationMethod, bool isCumulative)
        {
            // avoid edge case
            if (!series.Values.Any())
            {
                // An empty series rolls up to 0 rather than letting Average, Max or Min throw on
                // an empty sequence.
                return 0;
            }

            // NaN and infinite samples are dropped before aggregating, so one bad reading cannot
            // turn the whole bin into NaN or infinity.
            LabeledValue[] values = series.Values.Where(v => !double.IsNaN(v.Value) && !double.IsInfinity(v.Value)).ToArray();

            // If every sample was NaN or infinite the bin still rolls up to 0, the same as an
            // empty series.
            if (!values.Any())
            {
                return 0;
            }

            // Cumulative topics are always summed, whatever aggregation method was chosen for
            // them.
            if (isCumulative)
            {
                return values.Sum(x => x.Value);
            }

            // Start and End depend on the order of Values, not on the timestamps, so the
            // provider's ordering decides which sample counts as first or last.
            switch (aggregationMethod)
            {
                case AggregationMethod.Avg:
                    return values.Average(x => x.Value);
                case AggregationMethod.Max:
                    return values.Max(x => x.Value);
                case AggregationMethod.Min:
                    return values.Min(x => x.Value);
                case AggregationMethod.Sum:
                    return values.Sum(x => x.Value);
                case AggregationMethod.Start:
                    return values.First().Value;
                case AggregationMethod.End:
                    // bin with latest value
                    return values.Last().Value;
                // Any method not listed here, including All, falls back to the average.
                default:
                    return values.Average(x => x.Value);
            }
        }

        /// <summary>
        /// The get time bins displaying utc offset.
        /// </summary>
        private List<string> GetTimeBinsDisplayingUtcOffset()
        {
            List<string> timeBinsDisplayingUTCOffset = new List<string>();
            try
            {
                // Only when the bins carry more than one UTC offset (a daylight saving change
                // inside the period) is there any need to keep offsets on display. Parsing uses
                // the current culture, so the bin strings must be in that culture's format.
                if (OrderedTimeBins.GroupBy(s => DateTimeOffset.Parse(s, CultureInfo.CurrentCulture).Offset).Count() > 1)
                {
                    // store timestamps which we want to show UTC offset in
                    // these are timestamps which will have the same value when the
                    // utc offset is removed. Only the bin with the dst offset
                    // will have a UTC offset specified.
                    timeBinsDisplayingUTCOffset =
                        OrderedTimeBins.GroupBy(s => DateTimeOffset.Parse(s, CultureInfo.CurrentCulture).DateTime)
                            .Where(g => g.Count() > 1)
                            .SelectMany(g => g.ToList())
                            .ToList();
                }
            }
            catch (ArgumentNullException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }

            // Empty when all offsets match or when a bin string fails to parse; in that case every
            // Day bin has its offset stripped.
            return timeBinsDisplayingUTCOffset;
        }

        /// <summary>
        /// get all report data
        /// </summary>
        /// <returns>
        /// All data as a datatable
        /// </returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This data table is passed to the report runtime for later processing.")]
        public DataTable GetAllReportData()
        {
            // Rows are keyed as Device + topic name + series type + bin identifier, and the table
            // keeps the order in which keys were first added.
            DataTable SnapshotData = new DataTable("ReportData");
            // An invariant locale keeps the table's sorting and comparisons the same under any UI
            // culture.
            SnapshotData.Locale = CultureInfo.InvariantCulture;

            // Add columns.
            SnapshotData.Columns.Add("Device");
            SnapshotData.Columns.Add("Topic");
            SnapshotData.Columns.Add("TimeGroup");
            SnapshotData.Columns.Add("Time");
            SnapshotData.Columns.Add("Value");
            // Value and the two totals are typed as double so the report engine can aggregate
            // them. The other columns stay strings.
            SnapshotData.Columns["Value"].DataType = typeof(double);
            SnapshotData.Columns.Add("Units");
            SnapshotData.Columns.Add("PeriodGrouping");
            SnapshotData.Columns.Add("DevicePeriodTotal");
            SnapshotData.Columns["DevicePeriodTotal"].DataType = typeof(double);
            SnapshotData.Columns.Add("MultiDevicePeriodTotal");
            SnapshotData.Columns["MultiDevicePeriodTotal"].DataType = typeof(double);

            // create dataset as a dictionary
            // any time we need a new group we can iterate and get a list
            // of timebins for each.
            Dictionary<string, object[]> valuesWithKey = new Dictionary<string, object[]>();
            // The list stays empty for every grouping except Day, so offsets are stripped only for
            // daily bins.
            List<string> timeBinsDisplayingUTCOffset = new List<string>();

            // Only Day grouping can yield two bins that show the same local time, for example the
            // repeated hour when clocks go back.
            if (PeriodGrouping == Grouping.Day)
            {
                // by default we don't display UTC offset
                // but need to find timebins which would be the same then
                // and show UTC offset for them.
                timeBinsDisplayingUTCOffset = GetTimeBinsDisplayingUtcOffset();
            }

            // Topics without a display name or an aggregation method are skipped entirely and
            // produce no rows.
            foreach (KeyValuePair<string, Dictionary<string, LabeledValueSeries>> data in Samples)
            {
                // Every topic that passes this check must also have an entry in Units, or the
                // indexer below throws KeyNotFoundException.
                if (Topics.ContainsKey(data.Key) && AggregationMethods.ContainsKey(data.Key))
                {
                    // data.Key is topicId in this case
                    foreach (KeyValuePair<string, LabeledValueSeries> series in data.Value)
                    {
                        // Each inner key becomes its own set of rows, so a topic can appear once
                        // for each series type.
                        string type = series.Key; // std or cumu

                        // The rollup goes into DevicePeriodTotal on the "Start" row.
                        // MultiDevicePeriodTotal is left as DBNull.
                        double rollupData = GetRollupData(series.Value, AggregationMethods[data.Key], CumulativeTopics.Contains(data.Key));

                        // add start - start of timeBin
                        valuesWithKey.Add(
                            this.Device + this.Topics[data.Key] + type + "Start",
                            new object[]
                                {
                                    this.Device, this.Topics[data.Key], type, "Start", DBNull.Value,
                                    this.Units[data.Key], this.PeriodGrouping.ToString(), rollupData,
                                    DBNull.Value
                                });

                        // add the series
                        foreach (var seriesElement in this.OrderedTimeBins)
                        {
                            // in case the timebin we have orderedTimeBins has an extraneous utc offset which actually causes the item
                            // to land into the same spot as another one...remove the UTC offset to get it to embed into the right spot.
                            string newTimeBinName = this.RemoveOffsetStringIfNeeded(seriesElement, timeBinsDisplayingUTCOffset.AsReadOnly());

                            // A placeholder row with a null Value is added for every ordered bin,
                            // so bins with no samples still show on the axis. The key uses the raw
                            // bin, not the stripped name, so two bins that differ only by offset
                            // never collide here. A repeated bin string in OrderedTimeBins would
                            // make Add throw.
                            valuesWithKey.Add(
                                this.Device + this.Topics[data.Key] + type + seriesElement,
                                new object[]
                                    {
                                        this.Device, this.Topics[data.Key], type, newTimeBinName, DBNull.Value,
                                        this.Units[data.Key], this.PeriodGrouping.ToString(), DBNull.Value
                                    });
                        }

                        // add data
                        foreach (LabeledValue sample in series.Value.Values)
                        {
                            // NaN becomes DBNull so the report shows a gap instead of NaN.
                            // Infinity is still written through as a number.
                            object value = DBNull.Value;
                            if (!double.IsNaN(sample.Value))
                            {
                                value = sample.Value;
                            }

                            // first add data to the array
                            if (valuesWithKey.ContainsKey(this.Device + this.Topics[data.Key] + type + sample.Identifier))
                            {
                                // Index 4 is the Value column. This fills the placeholder row for
                                // a known bin.
                                valuesWithKey[this.Device + this.Topics[data.Key] + type + sample.Identifier][4] = value;
                            }
                            else
                            {
                                // A sample whose identifier is not among the ordered bins gets its
                                // own row, added after all the placeholder rows.
                                string newTimeBinName = this.RemoveOffsetStringIfNeeded(sample.Identifier, timeBinsDisplayingUTCOffset.AsReadOnly());
                                valuesWithKey.Add(
                                    this.Device + this.Topics[data.Key] + type + sample.Identifier,
                                    new object[]
                                        {
                                            this.Device, this.Topics[data.Key], type, newTimeBinName, value,
                                            this.Units[data.Key], this.PeriodGrouping.ToString(), DBNull.Value, DBNull.Value
                                        });
                            }
                        }
                    }
                }
            }

            // finally fill up the dataTable
            foreach (object[] dataRow in valuesWithKey.Values)
            {
                // The row arrays are shorter than the column count, and Rows.Add leaves the
                // missing trailing columns at their defaults.
                SnapshotData.Rows.Add(dataRow);
            }

            // call acceptChanges for performance.
            SnapshotData.AcceptChanges();
            System.Diagnostics.Trace.WriteLine("End datatable populate: " + DateTime.Now.ToLongTimeString());
            return SnapshotData;
        }

        /// <summary>
        /// if we need to remove the offset, remove it and return. Otherwise return the
        /// timebinIdentifier as-is.
        /// </summary>
        private string RemoveOffsetStringIfNeeded(string timebinIdentifier, ReadOnlyCollection<string> timeBinsDisplayingUTCOffset)
        {
            string newTimeBinName = timebinIdentifier;
            // For Day grouping, bins that appear in the list keep their offset so the two copies
            // of a repeated hour stay distinct. All other bins lose it.
            if (PeriodGrouping == Grouping.Day && !timeBinsDisplayingUTCOffset.Contains(timebinIdentifier))
            {
                // timebin item does not have a utc offset...remove those which have because duplicate timebins
                // with different utc offsets result in multiple time names overlapping into the same spot in the graph
                Regex regex = new Regex(@"[\s]*[+-]\d{2}:\d{2}$");
                // Removes the trailing UTC offset, along with any whitespace before it, and leaves
                // dashes in the date alone; for example "3/8/2020 1:00 AM -05:00" becomes
                // "3/8/2020 1:00 AM" and "2020-03-08 01:00:00 -05:00" becomes "2020-03-08 01:00:00".
                newTimeBinName = regex.Replace(timebinIdentifier, string.Empty);
            }

            return newTimeBinName;
        }
    }
}
