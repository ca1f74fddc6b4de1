using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DataDynamics.Reports;
using Framework.Interfaces.ProviderEngine;
using Reporting.StandardReports.Common;
using Reporting.StandardReports.Tabular;
using Reporting.Utilities;
using Reporting.Utilities.Common;
using Reporting.Utilities.Controls.Primitives;
using Reporting.Utilities.Helpers;
using DataDynamics.Reports.ReportObjectModel;
using DataDynamics.Reports.Extensibility.Definition.Components;

namespace Reporting.StandardReports.Trend
{
    /* Contains all of the logic specific to the Trend Report
     * Used by the host to call into the report package for rendering and for data processing as required
     * Accepts report control inputs from and returns report parameters to the report controls
     */
    [Export(typeof(IReportPackage))]
    public class TrendReportPackage : ReportPackageBase
    {
        // This constructor is only required for MEF. Don't Remove!
        public TrendReportPackage()
        {
        }

        #region Properties

        // Definition name corresponding to the current report generation engine version
        public override string ReportType
        {
            // Must match the definition name the host expects for this report type.
            get { return "TrendReport"; }
        }

        // Report title visible to user; could come from localization resource for translations
        public override string ReportDisplayTitle
        {
            get
            {
                return Localization.Resources().TryGetValue("TrendReportPageTitle", "Trend Report");
            }
        }

        // Definition file name associated with the current report type and version
        public override string ReportDefinitionFileName
        {
            get { return "TrendReport.rdlx"; }
        }


        // Robust  representation of the control containing the report parameters for rendering
        public override ControlBase ParameterEntryControl
        {
            get
            {
                // Created on first access and then reused, so settings read back later come from
                // the same control instance.
                return _parameterEntryControl ??
                       (_parameterEntryControl = new TrendControl(ReportInstanceId));
            }
        }

        #endregion

        // Report data
        private ReportData[] _reportData;

        // Report let host specify how processing engine requests should be made to data access components, e.g.
        // 1. The report should just ask for exactly what it needs, but must know about all data sources it needs and how to call them
        // 2. The report should only ask for a general data set and operate on the more specific results itself, but does not need to be  aware of all possible data sources
        // 3. The host can specify behavior so that data source wrappers can be used as convenient
        public override void MakeProviderRequests()
        {
            // The argument order here (devices, topics, date range formula, culture name) must
            // match what the data service expects. The casts require InitializeReportParameters to
            // have stored lists under "devices" and "topics".
            ReportingHelpers.CacheNewProviderEngineRequest(
                                           ReportInstanceId,
                                           typeof(ReportData[]),
                                           "b2861dea-39de-4ef3-aacd-256bf58ac80f",
                                           new object[] { 
                                                            ((List<string>)ReportQueryParameters["devices"]).ToArray(),
                                                            ((List<string>)ReportQueryParameters["topics"]).ToArray(), 
                                                            ReportQueryParameters["daterange"].ToString(),
                                                            System.Globalization.CultureInfo.CurrentCulture.Name},
                                           new[] { typeof(string), typeof(string[]) });
        }

        // Called from the report host to let it query the report about what it is made to do next and also to give it any requested data to accomplish this request.
        public override void SetProviderResults(Dictionary<string, Type> providerRequestTokens)
        {
            if (providerRequestTokens == null)
            {
                throw new ArgumentNullException("providerRequestTokens");
            }

            // With no tokens, any data already loaded stays in place.
            if (providerRequestTokens.Keys.Count == 0)
            {
                return;
            }

            // Only the last token is used and earlier ones are ignored.
            var requestToken = providerRequestTokens.Keys.ToList().LastOrDefault();
		
            _reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(ReportInstanceId, requestToken);
            // If there is no result yet, the request is sent again and read once more.
            if(_reportData == null)
            {
                RefreshProviderRequest();
            } 
        }

        private void RefreshProviderRequest()
        {
            MakeProviderRequests();
            var claimChecks = ReportSessionManager.GetReportSessionValue(ReportInstanceId,
                                                    ReportingHelpers.SessionNameClaimChecks) as Dictionary<ClaimCheck, Type>;

            // The claim checks are reduced to their request tokens, and the last one is taken as
            // the current request.
            var requestTokens = claimChecks.ToDictionary(kvp => kvp.Key.RequestToken, kvp => kvp.Value).Keys.ToList();
            var requestToken = requestTokens.LastOrDefault();

            _reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(ReportInstanceId, requestToken);
        }

        // Report package must provide data when requested by the report definition based on the user input parameter values
        public override Object GetReportData(LocateDataSourceEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            switch (args.DataSetName)
            {
                // These names must match the data set names used in the report definition.
                case "ReportData":
                    return new TabularReportData(_reportData).ReportData;
                case "LocalizedStrings":
                    return CommonUtilities.GetReportDefinitionLocalizedStrings();
            }

            // Any other data set name gets null.
            return null;
        }

        public override void ConditionReportRuntimeObject(DataDynamics.Reports.ReportRuntime reportRuntime)
        {
            if (reportRuntime == null)
            {
                throw new ArgumentNullException("reportRuntime");
            }

            // A blank title falls back to the display title.
            reportRuntime.Parameters[CommonUtilities.ReportTitleParameter].CurrentValue =
                (!string.IsNullOrEmpty(ReportQueryParameters["title"].ToString()))
                    ? ReportQueryParameters["title"].ToString()
                    : ReportDisplayTitle;

            // Counts the distinct sample identifiers across all devices and topics, which gives
            // the number of points on the x axis. For example, three devices that share the same
            // 96 identifiers give 96.
            var labelCount = _reportData
                .SelectMany(sd => sd.Samples)
                .SelectMany(kv => kv.Value.Values)
                .SelectMany(lv => lv.Values)
                .Select(l => l.Identifier)
                .Distinct()
                .Count();

            if (reportRuntime.Parameters.Contains(CommonUtilities.XAxisLabelsInterval))
            {
                // The count is at least 1 so the label interval is never 0.
                labelCount = (labelCount > 0) ? labelCount : 1;
                // Aims for about ten axis labels. 96 points give ceil(9.6) = 10, so every tenth
                // point is labelled; 5 points give 1.
                reportRuntime.Parameters[CommonUtilities.XAxisLabelsInterval].CurrentValue = Math.Ceiling(labelCount / 10.0);
            }

            // Above 64 points the markers are set to 0pt. Only the first data point of the first
            // series of the first chart in the first list is changed.
            if (labelCount > 64)
            {
                // disable markers
                var lists = reportRuntime.ReportDefinition.Report.Body.ReportItems.OfType<List>().ToList();
                if (lists.Count > 0)
                {
                    var charts = lists[0].ReportItems.OfType<Chart>().ToList();
                    if (charts.Count > 0)
                    {
                        charts[0].ChartData[0].DataPoints[0].Marker.Size = new Length("0pt");
                    }
                }
            }
        }

        // Report package is responsible for initial set up of the report parameter object built from UI on first run
        // (parameters may need to be re-read from UI on refresh for a web-page, but the property should maintain its values throughout an application's lifetime)
        public override void InitializeReportParameters()
        {
            // This cast requires ParameterEntryControl to be a TrendControl.
            var trendControl = (TrendControl)ParameterEntryControl;

            // Clearing first is needed because Add throws on a key that already exists.
            ReportQueryParameters.Clear();
            ReportQueryParameters.Add("devices", trendControl.DeviceTopicsBlock.SelectedDeviceIds);
            ReportQueryParameters.Add("topics", trendControl.DeviceTopicsBlock.SelectedTopicIds);
            ReportQueryParameters.Add("daterange", trendControl.ViewingPeriodBlock.ViewingPeriodDateRangeFormula);
            ReportQueryParameters.Add("title", trendControl.ReportTitleBlock.ReportTitle);

            // Display names and dates are kept for saving the configuration, while the ids and
            // formula above drive the data request.
            ReportQueryParameters.Add("TranslatedDeviceNames", trendControl.DeviceTopicsBlock.SelectedDeviceNames);
            ReportQueryParameters.Add("TranslatedTopicNames", trendControl.DeviceTopicsBlock.SelectedTopicNames);
            ReportQueryParameters.Add("ViewingPeriodFormula", trendControl.ViewingPeriodBlock.ViewingPeriod);
            ReportQueryParameters.Add("CustomStartDate", trendControl.ViewingPeriodBlock.StartDate);
            ReportQueryParameters.Add("CustomEndDate", trendControl.ViewingPeriodBlock.EndDate);
        }

        public override void ProcessReportConfiguration(string reportConfiguration)
        {
            if (reportConfiguration == null)
            {
                throw new ArgumentNullException("reportConfiguration");
            }

            // Parse throws on malformed XML. Reading the default namespace lets the lookups work
            // whether or not the document declares one.
            var xElementConfiguration = XElement.Parse(reportConfiguration);
            var xNamespace = xElementConfiguration.GetDefaultNamespace();

            // Each missing element gives an empty string, an empty list, or default(DateTime).
            ReportQueryParameters["title"] = (xElementConfiguration.Element(xNamespace + "ReportTitle") == null) ? string.Empty : xElementConfiguration.Element(xNamespace + "ReportTitle").Value;

            var devicesElement = xElementConfiguration.Element(xNamespace + "SelectedDevices");
            ReportQueryParameters["TranslatedDeviceNames"] =
                (devicesElement == null)
                    ? new List<string>()
                    : devicesElement.Elements().Select(x => x.Value).ToList();

            var topicsElement = xElementConfiguration.Element(xNamespace + "SelectedTopics");
            ReportQueryParameters["TranslatedTopicNames"] =
                (topicsElement == null)
                    ? new List<string>()
                    : topicsElement.Elements().Select(x => x.Value).ToList();

            ReportQueryParameters["ViewingPeriodFormula"] = (xElementConfiguration.Element(xNamespace + "ViewingPeriod") == null) ? string.Empty : xElementConfiguration.Element(xNamespace + "ViewingPeriod").Value;
            // The invariant culture matches the format CreateReportConfiguration writes, so dates
            // round-trip regardless of the server culture.
            ReportQueryParameters["CustomStartDate"] = xElementConfiguration.Element(xNamespace + "CustomStartDate") == null ? default(DateTime) : DateTime.Parse(xElementConfiguration.Element(xNamespace + "CustomStartDate").Value, CultureInfo.InvariantCulture);
            ReportQueryParameters["CustomEndDate"] = xElementConfiguration.Element(xNamespace + "CustomEndDate") == null ? default(DateTime) : DateTime.Parse(xElementConfiguration.Element(xNamespace + "CustomEndDate").Value, CultureInfo.InvariantCulture);

            var control = ParameterEntryControl as TrendControl;
            if (control == null)
            {
                return;
            }

            control.ReportTitleBlock.ReportTitle = ReportQueryParameters["title"].ToString();
            control.DeviceTopicsBlock.SelectedDeviceNames = ReportQueryParameters["TranslatedDeviceNames"] as List<string>;
            control.DeviceTopicsBlock.SelectedTopicNames = ReportQueryParameters["TranslatedTopicNames"] as List<string>;
            control.ViewingPeriodBlock.ViewingPeriod = ReportQueryParameters["ViewingPeriodFormula"].ToString();
            control.ViewingPeriodBlock.StartDate = (DateTime)ReportQueryParameters["CustomStartDate"];
            control.ViewingPeriodBlock.EndDate = (DateTime)ReportQueryParameters["CustomEndDate"];
            // Aggregation is fixed here because the control's picker is hidden.
            control.ViewingPeriodBlock.Aggregation = "ByInterval";
        }

        public override string CreateReportConfiguration()
        {
            // No namespace is written, so the reader finds the elements under an empty default
            // namespace.
            var document = new XDocument(new XDeclaration("1.0", null, null));
            var reportConfigNode = new XElement("ReportConfiguration");
            document.Add(reportConfigNode);

            reportConfigNode.Add(new XElement("ReportTitle", ReportQueryParameters["title"].ToString()));

            var deviceNames = ReportQueryParameters["TranslatedDeviceNames"] as List<string> ?? new List<string>();
            reportConfigNode.Add(new XElement("SelectedDevices", deviceNames.ConvertAll(x => new XElement("SelectedDevice", x))));

            var topicNames = ReportQueryParameters["TranslatedTopicNames"] as List<string> ?? new List<string>();
            reportConfigNode.Add(new XElement("SelectedTopics", topicNames.ConvertAll(x => new XElement("SelectedTopic", x))));

            reportConfigNode.Add(new XElement("ViewingPeriod", ReportQueryParameters["ViewingPeriodFormula"].ToString()));
            // These casts throw if the dates were never set by InitializeReportParameters or
            // ProcessReportConfiguration.
            reportConfigNode.Add(new XElement("CustomStartDate", ((DateTime)ReportQueryParameters["CustomStartDate"]).ToString(CultureInfo.InvariantCulture)));
            reportConfigNode.Add(new XElement("CustomEndDate", ((DateTime)ReportQueryParameters["CustomEndDate"]).ToString(CultureInfo.InvariantCulture)));
            return ReportingHelpers.FormatXml(document);
        }
    }
}
