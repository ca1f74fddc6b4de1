/*
 * Exercises ReportData and TabularReportData by building a single-topic report in memory and
 * reading the DataTable rows they produce. The Data helper fills one topic "t" with one series of
 * LabeledValue samples. Label formats a time and offset the same way the bins are formatted, so
 * bins and sample identifiers match only when both are built under the same CurrentCulture. The
 * tests cover the period total for each aggregation method, the row order of bins and stray
 * samples, when day labels drop their offset, and how tabular data merges devices.
 */
namespace Reporting.StandardReports.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using Reporting.StandardReports.Common;
    using Reporting.Utilities.Common;
    using Xunit;

    public class ReportDataTests
    {
        private static readonly DateTime Day = new DateTime(2026, 1, 1);

        /// <summary>
        /// The finite samples are 4, 1 and 7 in that order, so Avg and All give 12 / 3 = 4, Start
        /// takes 4 and End takes 7, while NaN and infinity are skipped. A cumulative topic expects
        /// the sum 12 even under Min.
        /// </summary>
        [Theory]
        [InlineData(AggregationMethod.Avg, false, 4.0)]
        [InlineData(AggregationMethod.All, false, 4.0)]
        [InlineData(AggregationMethod.Max, false, 7.0)]
        [InlineData(AggregationMethod.Min, false, 1.0)]
        [InlineData(AggregationMethod.Sum, false, 12.0)]
        [InlineData(AggregationMethod.Start, false, 4.0)]
        [InlineData(AggregationMethod.End, false, 7.0)]
        [InlineData(AggregationMethod.Min, true, 12.0)]
        public void ThePeriodTotalRollsUpTheFiniteValues(AggregationMethod method, bool cumulative, double total)
        {
            var data = Data(Grouping.Hour, method, cumulative, new string[0], Value("a", double.NaN), Value("b", 4), Value("c", 1), Value("d", double.PositiveInfinity), Value("e", 7));

            Assert.Equal(total, data.GetAllReportData().Rows[0].Field<double>("DevicePeriodTotal"));
        }

        [Theory]
        [InlineData(new double[0])]
        [InlineData(new[] { double.NaN, double.NegativeInfinity })]
        public void ASeriesWithoutFiniteValuesRollsUpToZero(double[] values)
        {
            // No bins are given, so the samples alone decide the rows, and a series with nothing
            // finite is expected to total 0.
            var data = Data(Grouping.Hour, AggregationMethod.Avg, false, new string[0], values.Select(v => Value("a", v)).ToArray());

            Assert.Equal(0.0, data.GetAllReportData().Rows[0].Field<double>("DevicePeriodTotal"));
        }

        [Fact]
        public void EveryOrderedBinGetsARowAndAStraySampleItsOwn()
        {
            var bins = new[] { Label(Day, 0), Label(Day.AddHours(1), 0), Label(Day.AddHours(2), 0) };
            // The samples are given out of bin order, and one identifier matches no bin.
            var data = Data(Grouping.Hour, AggregationMethod.Avg, false, bins, Value(bins[1], 5), Value(bins[0], double.NaN), Value("stray", 3));

            var rows = data.GetAllReportData().AsEnumerable().ToList();

            // A leading Start row comes first, then the rows follow OrderedTimeBins, and the
            // unmatched sample is appended last.
            Assert.Equal(new[] { "Start", bins[0], bins[1], bins[2], "stray" }, rows.Select(r => r.Field<string>("Time")));
            // The NaN sample and the bin with no sample both show as DBNull, so only finite values
            // are written.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, 5.0, DBNull.Value, 3.0 }, rows.Select(r => r["Value"]));
            // (5 + 3) / 2 = 4, so the stray sample counts toward the total and the NaN one does
            // not.
            Assert.Equal(4.0, rows[0].Field<double>("DevicePeriodTotal"));
        }

        [Theory]
        [InlineData("en-US")]
        [InlineData("sv-SE")]
        public void DayBinsLoseTheirOffsetUnlessTwoShareALocalTime(string cultureName)
        {
            var culture = CultureInfo.CurrentCulture;
            // Labels depend on this culture, so the bins are built after it is set, inside the
            // try.
            CultureInfo.CurrentCulture = new CultureInfo(cultureName);
            try
            {
                // The first two bins show the same clock time with two offsets, as the repeated
                // hour does when clocks go back; sv-SE writes dates with dashes.
                var bins = new[] { Label(Day, 1), Label(Day, 0), Label(Day.AddDays(1), 0) };
                var data = Data(Grouping.Day, AggregationMethod.Avg, false, bins, Value(bins[2], 1));

                var times = data.GetAllReportData().AsEnumerable().Select(r => r.Field<string>("Time"));

                // The third bin shares its local time with no other bin, so it is expected as a
                // plain DateTime string in the same culture, without its offset.
                Assert.Equal(new[] { "Start", bins[0], bins[1], Day.AddDays(1).ToString(CultureInfo.CurrentCulture) }, times);
            }
            finally
            {
                // Restoring the culture keeps it from leaking into later tests on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TabularDataOrdersTheBinsOfAllDevicesByTimeAndTotalsTheDevices()
        {
            // Alphabetically the last bin would come first.
            var bins = new[] { Label(new DateTime(2025, 12, 31), 0), Label(Day, 0), Label(Day.AddDays(1), 0) };
            // Neither device lists OrderedTimeBins, and the first one adds its samples newest
            // first, so the chronological order expected below is not the insertion order.
            var first = Data(Grouping.Periodically, AggregationMethod.Sum, false, new string[0], Value(bins[2], 2), Value(bins[0], 1));
            var second = Data(Grouping.Periodically, AggregationMethod.Sum, false, new string[0], Value(bins[1], 10));
            second.Device = "Second";

            var table = new TabularReportData(new[] { first, second }).ReportData;

            // Each expected entry pairs a time with the device's value, left empty where that
            // device has no sample in that bin.
            Assert.Equal(new[] { "Start=", bins[0] + "=1", bins[1] + "=", bins[2] + "=2" }, Host.Rows(table, "First", "Topic"));
            Assert.Equal(new[] { "Start=", bins[0] + "=", bins[1] + "=10", bins[2] + "=" }, Host.Rows(table, "Second", "Topic"));
            // The three samples across both devices add up to 1 + 2 + 10 = 13, and that total is
            // repeated on every row.
            Assert.All(table.AsEnumerable(), r => Assert.Equal(13.0, r.Field<double>("MultiDevicePeriodTotal")));
        }

        private static string Label(DateTime time, int offsetHours)
        {
            // Formats with the current culture, so the same call yields different text under en-US
            // and sv-SE.
            return new DateTimeOffset(time, TimeSpan.FromHours(offsetHours)).ToString(CultureInfo.CurrentCulture);
        }

        private static LabeledValue Value(string identifier, double value)
        {
            return new LabeledValue { Identifier = identifier, Value = value };
        }

        private static ReportData Data(Grouping grouping, AggregationMethod method, bool cumulative, string[] bins, params LabeledValue[] values)
        {
            // The single topic key "t" ties together the topic name, unit, aggregation method,
            // cumulative flag and the one "std" series.
            var data = new ReportData
            {
                Device = "First",
                Topics = new Dictionary<string, string> { { "t", "Topic" } },
                Units = new Dictionary<string, string> { { "t", "u" } },
                AggregationMethods = new Dictionary<string, AggregationMethod> { { "t", method } },
                CumulativeTopics = new HashSet<string>(cumulative ? new[] { "t" } : new string[0]),
                OrderedTimeBins = bins.ToList(),
                Samples = new Dictionary<string, Dictionary<string, LabeledValueSeries>>
                {
                    { "t", new Dictionary<string, LabeledValueSeries> { { "std", new LabeledValueSeries { Values = values.ToList() } } } }
                }
            };

            // The grouping only comes from the provider's answer, through its private setter.
            typeof(ReportData).GetProperty("PeriodGrouping").SetValue(data, grouping);
            return data;
        }
    }
}
