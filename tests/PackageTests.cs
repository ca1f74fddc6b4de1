/*
 * Exercises the four standard report packages through the Host helpers: their MEF discovery, the
 * parameter form's HTML and validation, saving and restoring configurations, the data tables built
 * from the shared samples file, the conditioning of report definitions, and a fresh request when a
 * provider result is lost. The expected numbers follow from the samples Host writes, with the
 * small set read over three hours and the large set over one day.
 */
namespace Reporting.StandardReports.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition.Hosting;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Web.UI;
    using System.Xml.Linq;
    using DataDynamics.Reports.Extensibility.Definition.Components;
    using DataDynamics.Reports.Presentation;
    using Reporting.StandardReports.Common;
    using Reporting.Utilities;
    using Xunit;

    public class PackageTests
    {
        private static readonly DateTime SmallEnd = Host.SmallStart.AddHours(3);
        /// <summary>
        /// One day from LargeStart covers all 65 of Beta's quarter-hour power samples.
        /// </summary>
        private static readonly DateTime LargeEnd = Host.LargeStart.AddDays(1);

        [Fact]
        public void TheHostDiscoversTheFourPackagesThroughMef()
        {
            // Loads the built assembly from disk, as the host discovers packages, instead of the
            // assembly catalog that Host.Package uses.
            var catalog = new DirectoryCatalog(Host.Folder, "Reporting.StandardReports.dll");
            // Ordering by ReportType keeps the comparison independent of the order in which MEF
            // returns the exports.
            var packages = new CompositionContainer(catalog).GetExportedValues<IReportPackage>()
                .OrderBy(p => p.ReportType)
                .Select(p => string.Join("|", p.ReportType, p.ReportDisplayTitle, p.ReportDefinitionFileName))
                .ToArray();

            Assert.Equal(
                new[]
                {
                    "MultiDeviceReport|Multiple Device|MultiDeviceReport.rdlx",
                    "SingleDeviceReport|Single Device|SingleDeviceReport.rdlx",
                    "TabularReport|Tabular|TabularReport.rdlx",
                    "TrendReport|Trend|TrendReport.rdlx"
                },
                packages);
        }

        [Theory]
        [InlineData("SingleDeviceReport", true, false, true)]
        [InlineData("MultiDeviceReport", true, false, false)]
        [InlineData("TabularReport", false, true, false)]
        [InlineData("TrendReport", false, true, false)]
        public void TheParameterFormShowsItsBlocksAndTree(string reportType, bool aggregationPicker, bool untaggedTopics, bool deletedDevices)
        {
            var html = new StringWriter();
            // Renders without a configuration, so the tree shows what the samples file offers.
            Host.Package(reportType).ParameterEntryControl.RenderControl(new HtmlTextWriter(html));

            Assert.Contains("ReportTitleBlock$ReportTitle", html.ToString());
            Assert.Contains("ViewingPeriodBlock$ViewingPeriod", html.ToString());
            Assert.Contains(">Alpha</label>", html.ToString());
            Assert.Contains(">Energy</label>", html.ToString());
            // Only the device reports render an aggregation picker, only Tabular and Trend list
            // the Voltage topic, and only the single device report lists the deleted Zeta.
            Assert.Equal(aggregationPicker, html.ToString().Contains("ViewingPeriodBlock$Aggregations"));
            Assert.Equal(untaggedTopics, html.ToString().Contains(">Voltage</label>"));
            Assert.Equal(deletedDevices, html.ToString().Contains(">Zeta</label>"));
        }

        [Theory]
        [InlineData("SingleDeviceReport")]
        [InlineData("MultiDeviceReport")]
        [InlineData("TabularReport")]
        [InlineData("TrendReport")]
        public void ValidateGathersTheErrorsOfEveryBlockAtOnce(string reportType)
        {
            var package = Host.Package(reportType);
            package.ProcessReportConfiguration(Host.Config(new string('t', 101), string.Empty, string.Empty, SmallEnd, Host.SmallStart, null));
            var errors = new Collection<string>();

            Assert.False(package.ParameterEntryControl.Validate(errors));
            Assert.Equal(4, errors.Count);
        }

        [Theory]
        [InlineData("SingleDeviceReport", "Daily", "Day")]
        [InlineData("MultiDeviceReport", "Weekly", "Week")]
        [InlineData("TabularReport", null, null)]
        [InlineData("TrendReport", null, null)]
        public void ASavedConfigurationIsRestoredIntoTheControlAndSavedAgain(string reportType, string shownAggregation, string aggregation)
        {
            // Display names go in and ids come out: Alpha and Beta become a and b, and Power
            // becomes kw.
            var configuration = Host.Config("Title", "Alpha,Beta", "Power", Host.SmallStart, SmallEnd, shownAggregation);
            var package = Host.Package(reportType);

            package.ProcessReportConfiguration(configuration);
            package.InitializeReportParameters();

            Assert.Equal(new[] { "a", "b" }, (List<string>)package.ReportQueryParameters["devices"]);
            Assert.Equal(new[] { "kw" }, (List<string>)package.ReportQueryParameters["topics"]);
            // The viewing period and both custom dates are joined with "|" into one parameter.
            Assert.Equal("Custom|2026-03-02T00:00:00|2026-03-02T03:00:00", package.ReportQueryParameters["daterange"]);
            object restoredAggregation;
            package.ReportQueryParameters.TryGetValue("aggregation", out restoredAggregation);
            // The shown aggregation Daily maps to Day and Weekly to Week; Tabular and Trend keep
            // no aggregation entry, so TryGetValue leaves null.
            Assert.Equal(aggregation, restoredAggregation);
            // DeepEquals compares names, order and values, so CreateReportConfiguration must write
            // the elements in the order Config writes them.
            Assert.True(XNode.DeepEquals(XElement.Parse(configuration), XDocument.Parse(package.CreateReportConfiguration()).Root));
        }

        [Theory]
        [InlineData("SingleDeviceReport")]
        [InlineData("MultiDeviceReport")]
        [InlineData("TabularReport")]
        [InlineData("TrendReport")]
        public void MissingConfigurationElementsFallBackToEmptyValues(string reportType)
        {
            var package = Host.Package(reportType);

            package.ProcessReportConfiguration("<ReportConfiguration />");

            Assert.Equal(string.Empty, package.ReportQueryParameters["title"]);
            Assert.Empty((List<string>)package.ReportQueryParameters["TranslatedDeviceNames"]);
            Assert.Empty((List<string>)package.ReportQueryParameters["TranslatedTopicNames"]);
            Assert.Equal(string.Empty, package.ReportQueryParameters["ViewingPeriodFormula"]);
            Assert.Equal(default(DateTime), package.ReportQueryParameters["CustomStartDate"]);
            Assert.Equal(default(DateTime), package.ReportQueryParameters["CustomEndDate"]);
        }

        [Fact]
        public void TheSingleDeviceReportBinsTheFirstDevicesSamples()
        {
            var package = Host.Run("SingleDeviceReport", Host.Config(string.Empty, "Alpha,Beta", "Energy,Power", Host.SmallStart, SmallEnd, "Hourly"));
            var table = Host.Data(package, "ReportData");

            // Beta is selected too, but only the first device appears in the table.
            Assert.All(table.AsEnumerable(), r => Assert.Equal("Alpha", r.Field<string>("Device")));
            var bins = new[] { Host.Label(Host.SmallStart), Host.Label(Host.SmallStart.AddHours(1)), Host.Label(Host.SmallStart.AddHours(2)) };
            // Each topic starts with a Start row without a value, then one row per hourly bin;
            // Energy gives 1+2=3 and 4, Power gives 7 and 3, and the third hour has no samples.
            Assert.Equal(new[] { "Start=", bins[0] + "=3", bins[1] + "=4", bins[2] + "=" }, Host.Rows(table, "Alpha", "Energy"));
            Assert.Equal(new[] { "Start=", bins[0] + "=7", bins[1] + "=3", bins[2] + "=" }, Host.Rows(table, "Alpha", "Power"));
            // Both Start rows carry 7, the sum of Alpha's energy samples 1, 2 and 4.
            Assert.Equal(new[] { 7.0, 7.0 }, table.AsEnumerable().Where(r => r.Field<string>("Time") == "Start").Select(r => r.Field<double>("DevicePeriodTotal")));
            Assert.Equal("Interval Total", Host.Data(package, "LocalizedStrings").Rows[0]["IntervalTotal"]);
        }

        [Fact]
        public void TheMultiDeviceReportMergesTheDevicesAndTotalsThem()
        {
            var package = Host.Run("MultiDeviceReport", Host.Config(string.Empty, "Alpha,Beta", "Energy", Host.SmallStart, SmallEnd, "Daily"));
            var table = Host.Data(package, "ReportData");

            var day = Host.SmallStart.ToString(CultureInfo.CurrentCulture);
            // The daily bin adds Alpha's 1+2+4=7 and Beta's 10, and every row carries the combined
            // 17; Zeta's 100 stays out because it isn't selected.
            Assert.Equal(new[] { "Start=", day + "=7" }, Host.Rows(table, "Alpha", "Energy"));
            Assert.Equal(new[] { "Start=", day + "=10" }, Host.Rows(table, "Beta", "Energy"));
            Assert.All(table.AsEnumerable(), r => Assert.Equal(17.0, r.Field<double>("MultiDevicePeriodTotal")));
        }

        [Fact]
        public void TheTabularReportListsEverySampleOfAllDevicesByTime()
        {
            var package = Host.Run("TabularReport", Host.Config(string.Empty, "Alpha,Beta", "Energy", Host.SmallStart, SmallEnd, null));
            var table = Host.Data(package, "ReportData");

            // The time column is the union of both devices' sample times, so each device gets a
            // blank wherever only the other has a sample.
            var times = new[] { 15, 30, 45, 90 }.Select(m => Host.Label(Host.SmallStart.AddMinutes(m))).ToArray();
            Assert.Equal(new[] { "Start=", times[0] + "=1", times[1] + "=", times[2] + "=2", times[3] + "=4" }, Host.Rows(table, "Alpha", "Energy"));
            Assert.Equal(new[] { "Start=", times[0] + "=", times[1] + "=10", times[2] + "=", times[3] + "=" }, Host.Rows(table, "Beta", "Energy"));
        }

        [Fact]
        public void TheTrendReportIsConditionedAndRenderedWithItsData()
        {
            var package = Host.Run("TrendReport", Host.Config("Alpha trend", "Alpha", "Power", Host.SmallStart, SmallEnd, null));
            var runtime = Host.Runtime(package);
            package.ConditionReportRuntimeObject(runtime);
            // The renderer asks for each data set by name, and this handler passes the request on
            // to the package.
            runtime.LocateDataSource += (sender, e) => e.Data = package.GetReportData(e);
            var text = new StringWriter();

            TextReportRenderer.Render(runtime, text);

            Assert.Contains("ReportTitle: Alpha trend", text.ToString());
            // Alpha's largest power sample, 7 at 45 minutes, appears with its unit.
            Assert.Contains("Alpha | Power | std | " + Host.Label(Host.SmallStart.AddMinutes(45)) + " | 7 | kW | Periodically", text.ToString());
            // Three samples stay under the 64-point limit, so markers remain visible.
            Assert.Contains("Chart UsageChart: marker size 6pt", text.ToString());
        }

        [Theory]
        [InlineData("SingleDeviceReport")]
        [InlineData("MultiDeviceReport")]
        [InlineData("TabularReport")]
        [InlineData("TrendReport")]
        public void ALostResultIsRequestedAgain(string reportType)
        {
            // MakeProviderRequests is never called, so the only claim check can come from
            // SetProviderResults asking again.
            var package = Host.Package(reportType);
            package.ProcessReportConfiguration(Host.Config(string.Empty, "Alpha", "Energy", Host.SmallStart, SmallEnd, "Hourly"));
            package.InitializeReportParameters();

            package.SetProviderResults(new Dictionary<string, Type> { { "gone", typeof(ReportData[]) } });

            Assert.Single(Host.ClaimChecks(package));
            Assert.Equal(new[] { "Alpha" }, Host.Data(package, "ReportData").AsEnumerable().Select(r => r.Field<string>("Device")).Distinct());
        }

        [Theory]
        [InlineData("SingleDeviceReport", "Beta", "Energy", "15 minutes", "Mine", "Mine", 7.0, "6pt")]
        [InlineData("SingleDeviceReport", "Beta", "Power", "15 minutes", "", "Single Device", 7.0, "0pt")]
        [InlineData("SingleDeviceReport", "Alpha", "Energy", "Hourly", "", "Single Device", 1.0, "6pt")]
        [InlineData("MultiDeviceReport", "Beta", "Power", "Daily", "", "Multi Device Usage Report", null, null)]
        [InlineData("MultiDeviceReport", "Beta", "Power", "Daily", "Mine", "Mine", null, null)]
        [InlineData("TabularReport", "Beta", "Energy", null, "", "Tabular", 7.0, "6pt")]
        [InlineData("TabularReport", "Beta", "Power", null, "Mine", "Mine", 7.0, "0pt")]
        [InlineData("TrendReport", "Beta", "Energy", null, "Mine", "Mine", 7.0, "6pt")]
        [InlineData("TrendReport", "Beta", "Power", null, "", "Trend", 7.0, "0pt")]
        public void ConditioningSetsTheDefinitionsParametersAndMarkers(string reportType, string device, string topic, string aggregation, string title, string shownTitle, double? labelsInterval, string markerSize)
        {
            // Over LargeStart's day Beta has 64 energy and 65 power samples, so Energy keeps 6pt
            // markers and Power hides them at 0pt; Alpha has no samples that day.
            var package = Host.Run(reportType, Host.Config(title, device, topic, Host.LargeStart, LargeEnd, aggregation));
            var runtime = Host.Runtime(package);

            package.ConditionReportRuntimeObject(runtime);

            // An empty title is replaced by each report's own default, and a given title is kept.
            Assert.Equal(shownTitle, runtime.Parameters["ReportTitle"].CurrentValue);
            Assert.Equal(aggregation, runtime.Parameters.Contains("PeriodGrouping") ? runtime.Parameters["PeriodGrouping"].CurrentValue : null);
            // Only the single device report carries a reportId parameter, and it must parse as a
            // Guid.
            Assert.Equal(reportType == "SingleDeviceReport", runtime.Parameters.Contains("reportId") && Guid.TryParse((string)runtime.Parameters["reportId"].CurrentValue, out _));
            Assert.Equal(labelsInterval, runtime.Parameters.Contains("XAxisLabelsInterval") ? (double?)runtime.Parameters["XAxisLabelsInterval"].CurrentValue : null);
            // The first chart placed inside a list in the body; the multi-device report has none,
            // so its expected marker size is null.
            var chart = runtime.ReportDefinition.Report.Body.ReportItems.OfType<List>().SelectMany(l => l.ReportItems.OfType<Chart>()).FirstOrDefault();
            Assert.Equal(markerSize, chart == null ? null : chart.ChartData[0].DataPoints[0].Marker.Size.ToString());
        }
    }
}
