/*
 * Drives the single-device usage report, exported through MEF as an IReportPackage.
 * InitializeReportParameters copies the form's selections into ReportQueryParameters, and
 * MakeProviderRequests turns those into a cached provider-engine request. SetProviderResults loads
 * the ReportData[] result into _reportData, reissuing the request if nothing is cached, and
 * GetReportData and ConditionReportRuntimeObject then read from it. CreateReportConfiguration and
 * ProcessReportConfiguration save the selections as XML and restore them to the parameters and the
 * form. The data methods need _reportData set first, and both request and save need the parameter
 * keys filled.
 */
namespace Reporting.StandardReports.SingleDevice
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Web.UI;
    using System.Xml.Linq;
    using DataDynamics.Reports;
    using DataDynamics.Reports.Extensibility.Definition;
    using DataDynamics.Reports.Extensibility.Definition.Components;
    using DataDynamics.Reports.ReportObjectModel;
    using Framework.Interfaces.ProviderEngine;
    using Reporting.StandardReports.Common;
    using Reporting.Utilities;
    using Reporting.Utilities.Common;
    using Reporting.Utilities.Controls;
    using Reporting.Utilities.Controls.Primitives;
    using Reporting.Utilities.Helpers;

    [Export(typeof(IReportPackage))]
    public class SingleDeviceReportPackage : ReportPackageBase
    {
        /// <summary>
        /// Set by SetProviderResults or RefreshProviderRequest; only element 0 is ever read.
        /// </summary>
        private ReportData[] _reportData;

        public override string ReportType
        {
            get
            {
                return "SingleDeviceReport";
            }
        }

        public override string ReportDisplayTitle
        {
            get
            {
                return Reporting.Utilities.Helpers.Localization.Resources().TryGetValue("SingleDeviceReportPageTitle", "Single Device Usage Report");
            }
        }

        public override string ReportDefinitionFileName
        {
            get
            {
                return "SingleDeviceReport.rdlx";
            }
        }

        public override ControlBase ParameterEntryControl
        {
            get
            {
                // Created lazily on first access and reused, so every method works on the same
                // form instance.
                return _parameterEntryControl ?? (_parameterEntryControl = new SingleDeviceControl(ReportInstanceId));
            }
        }

        public override object GetReportData(LocateDataSourceEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // Datasets are matched by name; any other name returns null.
            switch (args.DataSetName)
            {
                case "ReportData":
                    return _reportData[0].GetAllReportData();

                case "LocalizedStrings":
                    return CommonUtilities.GetReportDefinitionLocalizedStrings();
            }

            return null;
        }

        public override void ConditionReportRuntimeObject(ReportRuntime reportRuntime)
        {
            if (reportRuntime == null)
            {
                throw new ArgumentNullException("reportRuntime");
            }

            // Uses the stored title unless it is empty, in which case the localized display title
            // is shown.
            reportRuntime.Parameters[CommonUtilities.ReportTitleParameter].CurrentValue = 
                !string.IsNullOrEmpty(ReportQueryParameters["title"].ToString()) ?
                    ReportQueryParameters["title"].ToString() : this.ReportDisplayTitle;

            // A fresh GUID is set each time the runtime is conditioned.
            reportRuntime.Parameters[CommonUtilities.ReportIdParameter].CurrentValue = Guid.NewGuid().ToString();
            reportRuntime.Parameters[CommonUtilities.PeriodGroupingReportParameter].CurrentValue = ReportQueryParameters["TranslatedAggregation"].ToString();

            var granularity = 1;
            // Both outer collections are checked for entries before First() is called, so an empty
            // result keeps granularity at 1.
            if (_reportData[0].Samples.Values.Count > 0 && _reportData[0].Samples.Values.First().Values.Count > 0)
            {
                // Counts the distinct identifiers in the innermost collection reached through the
                // first entry at each level.
                granularity = _reportData[0].Samples.Values.First().Values.First().Values.Select(r => r.Identifier).Distinct().Count();
            }

            // Keeps granularity at least 1, so an empty innermost collection still yields a label
            // interval of 1.
            granularity = granularity > 0 ? granularity : 1;
            // The parameter is set only if the report definition declares it.
            if (reportRuntime.Parameters.Contains(CommonUtilities.XAxisLabelsInterval))
            {
                // One label per ten points, rounded up: 96 identifiers give ceil(9.6) = 10, 24
                // give 3, and 5 give 1.
                reportRuntime.Parameters[CommonUtilities.XAxisLabelsInterval].CurrentValue = Math.Ceiling(granularity / 10.0);
            }

            // Hide data markers on chart if number of data points exceeds 64
            if (granularity > 64)
            {
                // Only the first List in the body, its first Chart and the first data point of
                // that chart's first data entry are changed.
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

        public override void InitializeReportParameters()
        {
            var control = (SingleDeviceControl)ParameterEntryControl;

            // Cleared first so each key is added once per call and nothing from an earlier run
            // remains.
            ReportQueryParameters.Clear();
            ReportQueryParameters.Add("devices", control.DeviceTopicsBlock.SelectedDeviceIds);
            ReportQueryParameters.Add("topics", control.DeviceTopicsBlock.SelectedTopicIds);
            ReportQueryParameters.Add("daterange", control.ViewingPeriodBlock.ViewingPeriodDateRangeFormula);
            ReportQueryParameters.Add("aggregation", control.ViewingPeriodBlock.Aggregation);
            // The raw title may be empty; ConditionReportRuntimeObject then falls back to the
            // display title.
            ReportQueryParameters.Add("title", control.ReportTitleBlock.ReportTitle);

            var selectedDeviceNames = control.DeviceTopicsBlock.SelectedDeviceNames;
            var selectedTopicNames = control.DeviceTopicsBlock.SelectedTopicNames;
            ReportQueryParameters.Add("TranslatedDeviceNames", selectedDeviceNames);
            ReportQueryParameters.Add("TranslatedTopicNames", selectedTopicNames);

            ReportQueryParameters.Add("ViewingPeriodFormula", control.ViewingPeriodBlock.ViewingPeriod);
            // Stores the shown, translated text of the selected aggregation; this is what appears
            // in the report and what the saved configuration holds.
            ReportQueryParameters.Add("TranslatedAggregation", control.ViewingPeriodBlock.AggregationsDropDownList.SelectedItem.Text);
            ReportQueryParameters.Add("CustomStartDate", control.ViewingPeriodBlock.StartDate);
            ReportQueryParameters.Add("CustomEndDate", control.ViewingPeriodBlock.EndDate);
        }

        public override void ProcessReportConfiguration(string reportConfiguration)
        {
            if (reportConfiguration == null)
            {
                throw new ArgumentNullException("reportConfiguration");
            }

            // XElement.Parse throws on malformed XML.
            var reportConfigurationElement = XElement.Parse(reportConfiguration);
            // Element names are looked up in the root's default namespace, so a document written
            // without one, as CreateReportConfiguration writes it, still matches.
            var ns = reportConfigurationElement.GetDefaultNamespace();

            // A missing element yields an empty string, an empty list, or a default DateTime for
            // the dates.
            ReportQueryParameters["title"] = reportConfigurationElement.Element(ns + "ReportTitle") == null ? string.Empty : reportConfigurationElement.Element(ns + "ReportTitle").Value;

            var deviceNamesElement = reportConfigurationElement.Element(ns + "SelectedDevices");
            ReportQueryParameters["TranslatedDeviceNames"] = deviceNamesElement == null ? new List<string>() : deviceNamesElement.Elements().Select(x => x.Value).ToList();

            var topicNamesElement = reportConfigurationElement.Element(ns + "SelectedTopics");
            ReportQueryParameters["TranslatedTopicNames"] = topicNamesElement == null ? new List<string>() : topicNamesElement.Elements().Select(x => x.Value).ToList();

            ReportQueryParameters["ViewingPeriodFormula"] = reportConfigurationElement.Element(ns + "ViewingPeriod") == null ? string.Empty : reportConfigurationElement.Element(ns + "ViewingPeriod").Value;
            // Parsed with the invariant culture, matching how CreateReportConfiguration writes the
            // dates.
            ReportQueryParameters["CustomStartDate"] = reportConfigurationElement.Element(ns + "CustomStartDate") != null ? DateTime.Parse(reportConfigurationElement.Element(ns + "CustomStartDate").Value, CultureInfo.InvariantCulture) : new DateTime();
            ReportQueryParameters["CustomEndDate"] = reportConfigurationElement.Element(ns + "CustomEndDate") != null ? DateTime.Parse(reportConfigurationElement.Element(ns + "CustomEndDate").Value, CultureInfo.InvariantCulture) : new DateTime();

            // Restores the translated text; the control's Aggregation gets the key of the item
            // showing it, which InitializeReportParameters later reads back as the raw grouping.
            ReportQueryParameters["TranslatedAggregation"] = reportConfigurationElement.Element(ns + "Aggregation") == null ? string.Empty : reportConfigurationElement.Element(ns + "Aggregation").Value;
            // If the form is not a SingleDeviceControl, only ReportQueryParameters are restored.
            var singleDeviceControl = this.ParameterEntryControl as SingleDeviceControl;
            if (singleDeviceControl == null)
            {
                return;
            }

            singleDeviceControl.ReportTitleBlock.ReportTitle = ReportQueryParameters["title"].ToString();
            singleDeviceControl.DeviceTopicsBlock.SelectedDeviceNames = ReportQueryParameters["TranslatedDeviceNames"] as List<string>;
            singleDeviceControl.DeviceTopicsBlock.SelectedTopicNames = ReportQueryParameters["TranslatedTopicNames"] as List<string>;

            singleDeviceControl.ViewingPeriodBlock.ViewingPeriod = ReportQueryParameters["ViewingPeriodFormula"].ToString();
            singleDeviceControl.ViewingPeriodBlock.StartDate = (DateTime)ReportQueryParameters["CustomStartDate"];
            singleDeviceControl.ViewingPeriodBlock.EndDate = (DateTime)ReportQueryParameters["CustomEndDate"];
            // The saved text is the one shown, so the item showing it gives the untranslated key.
            var aggregationItem = singleDeviceControl.ViewingPeriodBlock.AggregationsDropDownList.Items.FindByText(ReportQueryParameters["TranslatedAggregation"].ToString());
            // When no item shows the saved text, the text itself is passed on as the aggregation.
            singleDeviceControl.ViewingPeriodBlock.Aggregation = aggregationItem == null ? ReportQueryParameters["TranslatedAggregation"].ToString() : aggregationItem.Value;
        }

        public override string CreateReportConfiguration()
        {
            // Writes a version-1.0 declaration with no encoding or standalone value, and a root
            // with no namespace.
            var newDocument = new XDocument(new XDeclaration("1.0", null, null));
            var root = new XElement("ReportConfiguration");
            newDocument.Add(root);

            root.Add(new XElement("ReportTitle", ReportQueryParameters["title"].ToString()));

            // A value that is not a List<string> is written as an empty SelectedDevices element.
            var deviceNames = ReportQueryParameters["TranslatedDeviceNames"] as List<string> ?? new List<string>();
            root.Add(new XElement(
                        "SelectedDevices",
                        deviceNames.ConvertAll(x => new XElement("SelectedDevice", x))));

            var topicNames = ReportQueryParameters["TranslatedTopicNames"] as List<string> ?? new List<string>();
            root.Add(new XElement(
                        "SelectedTopics",
                        topicNames.ConvertAll(x => new XElement("SelectedTopic", x))));

            root.Add(new XElement("ViewingPeriod", ReportQueryParameters["ViewingPeriodFormula"].ToString()));
            // The cast needs a DateTime under this key; the invariant-culture text round-trips
            // through ProcessReportConfiguration.
            root.Add(new XElement("CustomStartDate", ((DateTime)ReportQueryParameters["CustomStartDate"]).ToString(CultureInfo.InvariantCulture)));
            root.Add(new XElement("CustomEndDate", ((DateTime)ReportQueryParameters["CustomEndDate"]).ToString(CultureInfo.InvariantCulture)));
            root.Add(new XElement("Aggregation", ReportQueryParameters["TranslatedAggregation"].ToString()));

            return ReportingHelpers.FormatXml(newDocument);
        }

        public override void MakeProviderRequests()
        {
            Grouping aggregation;
            // An aggregation string that does not parse as a Grouping falls back to FifteenMinute.
            if (!Enum.TryParse(ReportQueryParameters["aggregation"].ToString(), out aggregation))
            {
                aggregation = Grouping.FifteenMinute;
            }

            // Caches a request for a ReportData[] result under this report instance; the argument
            // order is devices, topics, date range, grouping, then the current culture name, and
            // the casts need List<string> values under devices and topics.
            ReportingHelpers.CacheNewProviderEngineRequest(
                this.ReportInstanceId,
                typeof(ReportData[]),
                "232f9643-4ead-4b92-bd35-12be1c8d6a05",
                new object[] 
                {
                    ((List<string>)ReportQueryParameters["devices"]).ToArray(),
                    ((List<string>)ReportQueryParameters["topics"]).ToArray(),
                    ReportQueryParameters["daterange"].ToString(),
                    aggregation,
                    CultureInfo.CurrentCulture.Name
                },
                new[]
                {
                    typeof(Grouping),
                    typeof(string),
                    typeof(string[])
                });
        }

        public override void SetProviderResults(Dictionary<string, Type> providerRequestTokens)
        {
            if (providerRequestTokens == null)
            {
                throw new ArgumentNullException("providerRequestTokens");
            }

            // With no tokens, _reportData keeps whatever value it already had.
            if (providerRequestTokens.Keys.Count == 0)
            {
                return;
            }

            // assume the last request is the right one
            var lastRequestToken = providerRequestTokens.Keys.ToList().LastOrDefault();

            // get the result
            _reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(this.ReportInstanceId, lastRequestToken);
            // A null result means nothing was cached for that token, so the request is made again.
            if (_reportData == null)
            {
                // we didn't find the cached result
                RefreshProviderRequest();
            }
        }

        /// <summary>
        /// Re-issues the request, then maps each claim check stored in the session to its request
        /// token, takes the last one and reads the result for it; _reportData can still end up
        /// null.
        /// </summary>
        private void RefreshProviderRequest()
        {
            this.MakeProviderRequests();
            var last = (ReportSessionManager.GetReportSessionValue(ReportInstanceId, ReportingHelpers.SessionNameClaimChecks) as Dictionary<ClaimCheck, Type>)
                            .ToDictionary(kvp => kvp.Key.RequestToken, kvp => kvp.Value).Keys.ToList().LastOrDefault();
            _reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(this.ReportInstanceId, last);
        }
    }
}
