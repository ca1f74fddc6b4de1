/*
 * Plays the reporting host for the tests. A static constructor writes one samples CSV to a temp
 * file and points SampleHistorian at it. Package composes a fresh package through MEF, and Run
 * drives it through the host's call order, from restoring the configuration to handing over the
 * provider results. Config builds the configuration XML the packages read, and ClaimChecks reads
 * back the requests a package cached in its report session. Data, Rows and Label turn the
 * package's tables into strings the tests compare against. All tests share the one samples file,
 * so its values fix the expected numbers in PackageTests.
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
    using System.Text;
    using DataDynamics.Reports;
    using Framework.Interfaces.ProviderEngine;
    using Historian;
    using Reporting.StandardReports.Common;
    using Reporting.Utilities;
    using Reporting.Utilities.Helpers;
    using Xunit;

    /// <summary>
    /// Does the host's part for the tests, over a samples file that it writes once:
    /// Alpha and Beta devices, the deleted Zeta, two consumption topics and an untagged one.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Two separate days keep the sets apart: only the small samples fall within three hours of
        /// SmallStart, and the next day holds only Beta's long series.
        /// </summary>
        public static readonly DateTime SmallStart = new DateTime(2026, 3, 2);
        public static readonly DateTime LargeStart = new DateTime(2026, 3, 3);
        /// <summary>
        /// The test output folder, where the report definitions (.rdlx) and the standard reports
        /// assembly are looked up.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs once, before the first use of any Host member, so the samples file exists and
        /// SamplesFile is set before a package asks for data.
        /// </summary>
        static Host()
        {
            var samples = new StringBuilder();
            // Each device line reads kind, id, display name and a flag that is true only for the
            // deleted Zeta; configurations name devices by display name, and packages report them
            // by id.
            samples.AppendLine("device,a,Alpha,false").AppendLine("device,b,Beta,false").AppendLine("device,z,Zeta,true");
            samples.AppendLine("topic,kwh,Energy,kWh,CDM.MdName.APPLICATION|CDM.MdValue.CONSUMPTION,Avg,true");
            samples.AppendLine("topic,kw,Power,kW,CDM.MdName.APPLICATION|CDM.MdValue.CONSUMPTION,Max,false");
            samples.AppendLine("topic,v,Voltage,V,CDM.MdName.MEASUREMENT|CDM.MdValue.VOLTAGE,Avg,false");
            // Times are written as round-trip ("o") offsets in local time, and values in the
            // invariant culture so that a comma decimal separator can't split a CSV field.
            Action<string, string, DateTime, double> sample = (device, topic, time, value) =>
                samples.AppendLine(string.Join(",", "sample", device, topic, Offset(time).ToString("o"), value.ToString(CultureInfo.InvariantCulture)));
            // Alpha's energy samples at 15, 45 and 90 minutes fall into the first, first and
            // second hour, which gives the hourly values 3 and 4 the tests expect.
            sample("a", "kwh", SmallStart.AddMinutes(15), 1);
            sample("a", "kwh", SmallStart.AddMinutes(45), 2);
            sample("a", "kwh", SmallStart.AddMinutes(90), 4);
            // Alpha's power samples 5 and 7 share the first hour and 3 falls in the second; the
            // tests expect 7 and 3 for those hours.
            sample("a", "kw", SmallStart.AddMinutes(15), 5);
            sample("a", "kw", SmallStart.AddMinutes(45), 7);
            sample("a", "kw", SmallStart.AddMinutes(90), 3);
            sample("a", "v", SmallStart.AddMinutes(20), 230);
            sample("b", "kwh", SmallStart.AddMinutes(30), 10);
            // Zeta's single sample lets a test check that deleted devices stay out of reports that
            // don't list them.
            sample("z", "kwh", SmallStart.AddMinutes(10), 100);

            // 65 power samples and 64 energy samples a quarter of an hour apart: either side of
            // the 64 points past which chart markers are hidden.
            for (var i = 0; i < 65; i++)
            {
                // Beta's power values run 0 to 64, one per quarter hour, and all fall within
                // LargeStart's day.
                sample("b", "kw", LargeStart.AddMinutes(15 * i), i);
                if (i < 64)
                {
                    sample("b", "kwh", LargeStart.AddMinutes(15 * i), 1);
                }
            }

            // A fresh Guid in the name keeps concurrent test runs from sharing or overwriting one
            // another's file.
            SampleHistorian.SamplesFile = Path.Combine(Path.GetTempPath(), "report-package-tests-" + Guid.NewGuid() + ".csv");
            File.WriteAllText(SampleHistorian.SamplesFile, samples.ToString());
        }

        public static DateTimeOffset Offset(DateTime local)
        {
            // Takes the local offset at that moment, so a sample on either side of a daylight
            // saving change gets its own offset.
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }

        /// <summary>
        /// A bin or sample label as the providers write it.
        /// </summary>
        public static string Label(DateTime local)
        {
            // Formatted in the current culture, so expected labels match the providers' output
            // whatever the machine's locale.
            return Offset(local).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A new instance of the package of that type, composed with MEF as the host does.
        /// </summary>
        public static IReportPackage Package(string reportType)
        {
            // A new container for each call yields a new package instance, with its own
            // ReportInstanceId and so its own session values; Single throws unless exactly one
            // export has that ReportType.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(CommonUtilities).Assembly));
            return container.GetExportedValues<IReportPackage>().Single(p => p.ReportType == reportType);
        }

        public static string Config(string title, string devices, string topics, DateTime start, DateTime end, string aggregation)
        {
            // Splitting an empty list gives one empty name, which the length filter drops, so ""
            // yields no elements; "Alpha,Beta" yields two SelectedDevice elements.
            Func<string, string, string> names = (list, element) => string.Concat(list.Split(',').Where(n => n.Length > 0).Select(n => "<" + element + ">" + n + "</" + element + ">"));
            // Values are inserted unescaped, so titles and names must be plain text. The element
            // order is the one the round-trip test expects back from CreateReportConfiguration,
            // and a null aggregation leaves out the Aggregation element.
            return "<ReportConfiguration><ReportTitle>" + title + "</ReportTitle>"
                + "<SelectedDevices>" + names(devices, "SelectedDevice") + "</SelectedDevices>"
                + "<SelectedTopics>" + names(topics, "SelectedTopic") + "</SelectedTopics>"
                + "<ViewingPeriod>Custom</ViewingPeriod>"
                + "<CustomStartDate>" + start.ToString(CultureInfo.InvariantCulture) + "</CustomStartDate>"
                + "<CustomEndDate>" + end.ToString(CultureInfo.InvariantCulture) + "</CustomEndDate>"
                + (aggregation == null ? string.Empty : "<Aggregation>" + aggregation + "</Aggregation>")
                + "</ReportConfiguration>";
        }

        /// <summary>
        /// Restores the configuration, validates it, and has the package request and take its data.
        /// </summary>
        public static IReportPackage Run(string reportType, string configuration)
        {
            // The calls follow the host's order; providers are only asked after the parameters are
            // validated and initialized, because the requests are built from them.
            var package = Package(reportType);
            package.ProcessReportConfiguration(configuration);
            var errors = new Collection<string>();
            // Fails the test with every collected validation message joined into one line.
            Assert.True(package.ParameterEntryControl.Validate(errors), string.Join(" ", errors));
            package.InitializeReportParameters();
            package.MakeProviderRequests();
            package.SetProviderResults(ClaimChecks(package).ToDictionary(c => c.Key.RequestToken, c => c.Value));
            return package;
        }

        public static Dictionary<ClaimCheck, Type> ClaimChecks(IReportPackage package)
        {
            // Null when the package has made no request for this instance id.
            return (Dictionary<ClaimCheck, Type>)ReportSessionManager.GetReportSessionValue(package.ReportInstanceId, ReportingHelpers.SessionNameClaimChecks);
        }

        public static DataTable Data(IReportPackage package, string dataSetName)
        {
            return (DataTable)package.GetReportData(new LocateDataSourceEventArgs(dataSetName));
        }

        public static ReportRuntime Runtime(IReportPackage package)
        {
            return new ReportRuntime(new ReportDefinition(Path.Combine(Folder, package.ReportDefinitionFileName)));
        }

        /// <summary>
        /// Each row's Time and Value (empty for DBNull) of one device and topic, in table order.
        /// </summary>
        public static string[] Rows(DataTable table, string device, string topic)
        {
            // Convert.ToString turns DBNull into an empty string, so a row without a value reads
            // as "Start=" or "label=".
            return table.AsEnumerable()
                .Where(r => r.Field<string>("Device") == device && r.Field<string>("Topic") == topic)
                .Select(r => r["Time"] + "=" + Convert.ToString(r["Value"], CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
