using DataDynamics.Reports;
using DataDynamics.Reports.Extensibility.Definition;
using DataDynamics.Reports.Extensibility.Definition.Components;
using DataDynamics.Reports.ReportObjectModel;
using Reporting.StandardReports.Common;
using Reporting.StandardReports.SingleDevice;
using Reporting.Utilities;
using Reporting.Utilities.Common;
using Reporting.Utilities.Controls.Primitives;
using Reporting.Utilities.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Reporting.StandardReports.Tabular
{
    /// <summary>
    /// Tabular report package
    /// </summary>
    [Export(typeof(IReportPackage))]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "We need to refer to two classes with very similar names.")]
    public class TabularReportPackage : ReportPackageBase
    {
        /// <summary>
        /// Holds the provider-engine result set by SetProviderResults; GetReportData and
        /// ConditionReportRuntimeObject read it, so both assume results were set first.
        /// </summary>
        private ReportData[] _reportData;

        #region Protected properties
        /// <summary>
        /// Gets the type of the report. This string is unique for a report but common for multiple instances
        /// of the same report so all users can share the saved reports for a particular report type
        /// </summary>        
        public override string ReportType
        {
            get
            {
                // Must stay the same across versions, because saved configurations are shared by
                // report type.
                return "TabularReport";
            }
        }

        /// <summary>
        /// Gets the report display title used to identify the report to the user.
        /// </summary>        
        public override string ReportDisplayTitle
        {
            get
            {
                return Localization.Resources().TryGetValue("TabularReportPageTitle", "Tabular Report");
            }
        }

        /// <summary>
        /// Gets the name of the report definition file for tabular report.
        /// </summary>
        /// <returns>Name of the file containing report definition</returns>        
        public override string ReportDefinitionFileName
        {
            get
            {
                return "TabularReport.rdlx";
            }
        }

        /// <summary>
        /// Gets the parameter entry control for Tabular Report.        
        /// </summary>        
        public override ControlBase ParameterEntryControl
        {
            get
            {
                // Created once and cached, so every workflow step reads and writes the same
                // control instance.
                return _parameterEntryControl ?? (_parameterEntryControl = new TabularControl(this.ReportInstanceId));
            }
        }
        #endregion

        #region Report protected overrides methods
        /// <summary>
        /// Based on the "ReportData" and "LocalizedStrings" identifier, provides the sample data and localized strings for tabular report.
        /// </summary>
        /// <param name="args">DataDynamics SDK argument for report-processing events.</param>
        /// <returns>
        /// Sample data for tabular report based on identifier
        /// </returns>        
        public override object GetReportData(LocateDataSourceEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            switch (args.DataSetName)
            {
                case "ReportData":
                    // Builds a fresh tabular view of the cached provider results on every request
                    // for this data set.
                    return new TabularReportData(_reportData).ReportData;
                case "LocalizedStrings":
                    return CommonUtilities.GetReportDefinitionLocalizedStrings();
                default:
                    // Data sets the definition does not name get no data.
                    return null;
            }
        }
          
        /// <summary>
        /// Changes the report definition elements before they are cached and/or rendered. This method is implemented for domain extensibility.
        /// </summary>
        /// <param name="reportRuntime">ReportRuntime object from DataDynamics SDK</param>        
        public override void ConditionReportRuntimeObject(ReportRuntime reportRuntime)
        {
            if (reportRuntime == null)
            {
                throw new ArgumentNullException("reportRuntime");
            }                 

            // An empty title falls back to the localized display title. Needs the "title" entry
            // set by InitializeReportParameters or ProcessReportConfiguration, or the lookup
            // fails.
            reportRuntime.Parameters[CommonUtilities.ReportTitleParameter].CurrentValue = (string.IsNullOrEmpty(this.ReportQueryParameters["title"].ToString()) ? this.ReportDisplayTitle : this.ReportQueryParameters["title"].ToString());

            // Counts the distinct sample identifiers across every device, topic and value list;
            // these become the x-axis labels.
            var labelCount = _reportData.SelectMany(sd => sd.Samples).SelectMany(kv => kv.Value.Values).Select(lv => lv.Values).SelectMany(l => l).Select(l => l.Identifier).Distinct().Count();

            if (reportRuntime.Parameters.Contains(CommonUtilities.XAxisLabelsInterval))
            {
                // Clamped to at least 1 so the interval below is never 0 when there is no data.
                labelCount = labelCount > 0 ? labelCount : 1; 

                // Aims at about ten labels on the axis: 25 labels give an interval of ceil(2.5) =
                // 3, and 10 or fewer give 1.
                reportRuntime.Parameters[CommonUtilities.XAxisLabelsInterval].CurrentValue = Math.Ceiling(labelCount / 10.0);
            }

            // Uses the count before the clamp. Past 64 points the markers are hidden, and only the
            // first chart in the first list is changed.
            if (labelCount > 64)
            {
                var lists = reportRuntime.ReportDefinition.Report.Body.ReportItems.OfType<List>().ToList();
                if (lists.Count > 0)
                {
                   var charts = lists[0].ReportItems.OfType<Chart>().ToList();

                    if (charts.Count > 0)
                    {

                        // A zero size keeps the points in the data while hiding their markers.
                        charts[0].ChartData[0].DataPoints[0].Marker.Size = new Length("0pt");
                    }
                }
            }
        }
        #endregion

        #region Manage Report workflow steps methods 
        /// <summary>
        /// Initialize the report parameters from the UI, then invoke the control validation       
        /// </summary>
        public override void InitializeReportParameters()
        {
            var tabularControl = (TabularControl)this.ParameterEntryControl;

            // Clearing first means only the keys added below remain, so later steps can index them
            // without missing or stale entries.
            this.ReportQueryParameters.Clear();

            // The id lists feed MakeProviderRequests; the translated name lists are what gets
            // saved in the configuration.
            this.ReportQueryParameters.Add("devices", tabularControl.DeviceTopicsBlock.SelectedDeviceIds);
            this.ReportQueryParameters.Add("topics", tabularControl.DeviceTopicsBlock.SelectedTopicIds);
            this.ReportQueryParameters.Add("daterange", tabularControl.ViewingPeriodBlock.ViewingPeriodDateRangeFormula);
            this.ReportQueryParameters.Add("title", tabularControl.ReportTitleBlock.ReportTitle);
            this.ReportQueryParameters.Add("TranslatedDeviceNames", tabularControl.DeviceTopicsBlock.SelectedDeviceNames);
            this.ReportQueryParameters.Add("TranslatedTopicNames", tabularControl.DeviceTopicsBlock.SelectedTopicNames);            
            this.ReportQueryParameters.Add("ViewingPeriodFormula", tabularControl.ViewingPeriodBlock.ViewingPeriod);
            this.ReportQueryParameters.Add("CustomStartDate", tabularControl.ViewingPeriodBlock.StartDate);
            this.ReportQueryParameters.Add("CustomEndDate", tabularControl.ViewingPeriodBlock.EndDate);            
        }

        /// <summary>
        /// Process Report Configuration, update the UI element as a result of handling a paramRef
        /// (using this method) or as a result of handling the default values.
        /// </summary>
        /// <param name="reportConfiguration">XML containing the report configuration</param>
        public override void ProcessReportConfiguration(string reportConfiguration)
        {
            if (reportConfiguration == null)
            {
                throw new ArgumentNullException("reportConfiguration");
            }

            var configDoc = XElement.Parse(reportConfiguration);
            XNamespace ns = configDoc.GetDefaultNamespace();

            // Each missing element falls back to an empty value, so older or partial
            // configurations still load. The ids used for the provider request are not restored
            // here.
            this.ReportQueryParameters["title"] = configDoc.Element(ns + "ReportTitle") == null ? string.Empty : configDoc.Element(ns + "ReportTitle").Value;

            var devicesList = configDoc.Element(ns + "SelectedDevices");
            this.ReportQueryParameters["TranslatedDeviceNames"] = devicesList == null ? new List<string>() : devicesList.Elements().Select(x => x.Value).ToList();

            var topicsList = configDoc.Element(ns + "SelectedTopics");
            this.ReportQueryParameters["TranslatedTopicNames"] = topicsList == null ? new List<string>() : topicsList.Elements().Select(x => x.Value).ToList();
            this.ReportQueryParameters["ViewingPeriodFormula"] = configDoc.Element(ns + "ViewingPeriod") == null ? string.Empty : configDoc.Element(ns + "ViewingPeriod").Value;            
            // Dates are read with the invariant culture to match CreateReportConfiguration. A
            // missing date becomes DateTime.MinValue; a malformed one throws FormatException.
            this.ReportQueryParameters["CustomStartDate"] = configDoc.Element(ns + "CustomStartDate") != null ? DateTime.Parse(configDoc.Element(ns + "CustomStartDate").Value, CultureInfo.InvariantCulture) : new DateTime();            
            this.ReportQueryParameters["CustomEndDate"] = configDoc.Element(ns + "CustomEndDate") != null ? DateTime.Parse(configDoc.Element(ns + "CustomEndDate").Value, CultureInfo.InvariantCulture) : new DateTime();

            var tabularControl = this.ParameterEntryControl as TabularControl;
            // With no usable control, the parameters are still restored but the UI is left as it
            // is.
            if (tabularControl == null)
            {
                return;
            }

            tabularControl.ReportTitleBlock.ReportTitle = this.ReportQueryParameters["title"].ToString();
            tabularControl.DeviceTopicsBlock.SelectedDeviceNames = this.ReportQueryParameters["TranslatedDeviceNames"] as List<string>;
            tabularControl.DeviceTopicsBlock.SelectedTopicNames = this.ReportQueryParameters["TranslatedTopicNames"] as List<string>;
            tabularControl.ViewingPeriodBlock.ViewingPeriod = this.ReportQueryParameters["ViewingPeriodFormula"].ToString();
            tabularControl.ViewingPeriodBlock.StartDate = (DateTime)this.ReportQueryParameters["CustomStartDate"];
            tabularControl.ViewingPeriodBlock.EndDate = (DateTime)this.ReportQueryParameters["CustomEndDate"];            
            // The aggregation is always reset to by-interval, since the configuration does not
            // store it.
            tabularControl.ViewingPeriodBlock.Aggregation = "ByInterval";
        }

        /// <summary>
        /// Create an XML document which describes the configuration for this report.
        /// When serialized this document should be usable by the ProcessReportConfiguration
        /// method to restore the report to its prior state when called again at a later time.
        /// </summary>
        /// <returns>XML containing the report configuration</returns>        
        public override string CreateReportConfiguration()
        {
            // The root element has no namespace. ProcessReportConfiguration reads the default
            // namespace of the root, so it also accepts namespaced documents.
            var document = new XDocument(new XDeclaration("1.0", null, null));
            var rootElement = new XElement("ReportConfiguration");
            document.Add(rootElement);

            rootElement.Add(new XElement("ReportTitle", this.ReportQueryParameters["title"].ToString()));

            // A missing or non-list entry is written as an empty element, so the saved XML always
            // holds both lists.
            var deviceNames = this.ReportQueryParameters["TranslatedDeviceNames"] as List<string> ?? new List<string>();
            rootElement.Add(new XElement("SelectedDevices", deviceNames.ConvertAll(x => new XElement("SelectedDevice", x))));

            var topicNames = this.ReportQueryParameters["TranslatedTopicNames"] as List<string> ?? new List<string>();
            rootElement.Add(new XElement("SelectedTopics", topicNames.ConvertAll(x => new XElement("SelectedTopic", x))));

            rootElement.Add(new XElement("ViewingPeriod", this.ReportQueryParameters["ViewingPeriodFormula"].ToString()));
            // Written in the invariant culture so that ProcessReportConfiguration parses the same
            // value whatever the server locale.
            rootElement.Add(new XElement("CustomStartDate", ((DateTime)(this.ReportQueryParameters["CustomStartDate"])).ToString(CultureInfo.InvariantCulture)));            
            rootElement.Add(new XElement("CustomEndDate", ((DateTime)(this.ReportQueryParameters["CustomEndDate"])).ToString(CultureInfo.InvariantCulture)));
                        
            return ReportingHelpers.FormatXml(document);
        }
        #endregion

        #region Provider Engine Requests for Tabular report
        /// <summary>
        /// Make the Provider requests for tabular report data.
        /// </summary>
        public override void MakeProviderRequests()
        {
            // Needs the id lists added by InitializeReportParameters; a missing or null entry
            // throws here.
            var devices = ((List<string>)this.ReportQueryParameters["devices"]).ToArray();
            var topics = ((List<string>)this.ReportQueryParameters["topics"]).ToArray();
            var dateRange = this.ReportQueryParameters["daterange"].ToString();
            // The current UI culture travels with the request so the engine can return localized
            // results.
            var locale = CultureInfo.CurrentCulture.Name;
            var tabularReportProviderEngineRequestType = "b2861dea-39de-4ef3-aacd-256bf58ac80f";

            // The request is cached against the report instance; its result is collected later by
            // token through SetProviderResults.
            ReportingHelpers.CacheNewProviderEngineRequest(this.ReportInstanceId, typeof(ReportData[]), tabularReportProviderEngineRequestType, new object[] { devices, topics, dateRange, locale }, new[] { typeof(string), typeof(string[]) });
        }

        /// <summary>
        /// This method is a callback from the user interface layer into the report package.   
        /// The UI will call this providing a dictionary of Provider-Engine responses.
        /// The Report Package is free to use or ignore any or all of these results.
        /// </summary>
        /// <param name="providerRequestTokens">Dictionary of RequestId/ResultId tokens</param>
        public override void SetProviderResults(Dictionary<string, Type> providerRequestTokens)
        {
            if (providerRequestTokens == null)
            {
                throw new ArgumentNullException("providerRequestTokens");
            }

            // No tokens means no results yet, so the previous data is kept.
            if (providerRequestTokens.Keys.Count == 0)
            {
                return;
            }

            // Only the last token is used, on the assumption that the newest request is the one
            // that matters.
            var requestToken = providerRequestTokens.Keys.ToList().LastOrDefault();

            this._reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(this.ReportInstanceId, requestToken);

            if (this._reportData == null)
            {
                // A missing result for the token triggers one fresh request and read. The data may
                // still be null afterwards, which later steps do not check.
                RefreshProviderRequest();
            }
        }

        /// <summary>
        /// This method makes the new call to Provider Engine and reads its result
        /// </summary>
        private void RefreshProviderRequest()
        {
            // make new provider request
            this.MakeProviderRequests();

            // Takes the request token from the claim checks stored in the session after the new
            // request. A missing session entry makes ToDictionary throw.
            var requestToken = (ReportSessionManager.GetReportSessionValue(this.ReportInstanceId, ReportingHelpers.SessionNameClaimChecks) as Dictionary<Framework.Interfaces.ProviderEngine.ClaimCheck, Type>)
                                    .ToDictionary(kvp => kvp.Key.RequestToken, kvp => kvp.Value).Keys.LastOrDefault();

            this._reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(this.ReportInstanceId, requestToken);
        }
        #endregion
    }
}
