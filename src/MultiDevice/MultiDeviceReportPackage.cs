namespace Reporting.StandardReports.MultiDevice
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    using DataDynamics.Reports;
    using DataDynamics.Reports.Presentation;

    using Framework.Interfaces.ProviderEngine;

    using Reporting.StandardReports.Common;
    using Reporting.Utilities.Common;
    using Reporting.Utilities.Controls.Primitives;
    using Reporting.Utilities.Helpers;

    /// <summary>
    /// The main point of entry for the report package and implementation of user requested interactions.
    /// </summary>
    [Export(typeof(Reporting.Utilities.IReportPackage))]
    public class MultiDeviceReportPackage : Reporting.Utilities.ReportPackageBase
    {
        /// <summary>
        /// All of the report data
        /// </summary>
        private ReportData[] _reportData;

        /// <summary>
        /// Gets the identifier for the type of report that each class is representing.
        /// </summary>
        public override string ReportType
        {
            get
            {
                // This must match the report type key the package is looked up by, so changing it
                // breaks saved references.
                return "MultiDeviceReport";
            }
        }

        /// <summary>
        /// Gets the display title of the report.  Localized.
        /// </summary>
        public override string ReportDisplayTitle
        {
            get
            {
                return Localization.Resources().TryGetValue("MultiDeviceReportPageTitle", "Multi Device Usage Report");
            }
        }

        /// <summary>
        /// Gets the file name of the report definition for the particular report being implemented.
        /// </summary>
        public override string ReportDefinitionFileName
        {
            get
            {
                return "MultiDeviceReport.rdlx";
            }
        }

        /// <summary>
        /// Gets the report entry control that collects the data for each report.
        /// </summary>
        public override ControlBase ParameterEntryControl
        {
            get
            {
                // The control is created lazily once and reused, so later reads all see the same
                // control state.
                return _parameterEntryControl ?? (_parameterEntryControl = new MultiDeviceControl(ReportInstanceId));
            }
        }

        /// <summary>
        /// Gets the data from the cached data results, using a key to the results.
        /// The implementor would determine the best method of handling multiple results in
        /// a report by introspecting the supplied key.
        /// </summary>
        /// <param name="args">Arguments from the locate data source event</param>
        /// <returns>Smart Object containing the data</returns>
        public override object GetReportData(LocateDataSourceEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            // These data set names must match the data sets in the report definition. An unknown
            // name returns null.
            switch (args.DataSetName)
            {
                case "ReportData":
                    return new TabularReportData(this._reportData).ReportData;
                case "LocalizedStrings":
                    return CommonUtilities.GetReportDefinitionLocalizedStrings();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Conditions the report runtime object by making changes at runtime.
        /// </summary>
        /// <param name="reportRuntime">Runtime object</param>
        public override void ConditionReportRuntimeObject(ReportRuntime reportRuntime)
        {
            if (reportRuntime == null)
            {
                throw new ArgumentNullException("reportRuntime");
            }

            // Sets period grouping report parameter to the translated
            // display version of Hour, Day, Week, Month, Year etc..
            reportRuntime.Parameters[CommonUtilities.PeriodGroupingReportParameter].CurrentValue = ReportQueryParameters["TranslatedAggregation"].ToString();

            // set title if specified
            if (!string.IsNullOrEmpty(ReportQueryParameters["title"].ToString()))
            {
                reportRuntime.Parameters[CommonUtilities.ReportTitleParameter].CurrentValue = ReportQueryParameters["title"].ToString();
            }
        }

        /// <summary>
        /// The initialize report parameters method must set the passed in Dictionary based upon the
        /// current options estabilished in the entry control.
        /// </summary>
        public override void InitializeReportParameters()
        {
            MultiDeviceControl parameterEntryControl = (MultiDeviceControl)ParameterEntryControl;
            // The parameters are cleared first because Add throws on a duplicate key when this is
            // called again.
            this.ReportQueryParameters.Clear();

            // The actual work, add parameters to the dictionary here...
            this.ReportQueryParameters.Add("devices", parameterEntryControl.DeviceTopicsBlock.SelectedDeviceIds);
            this.ReportQueryParameters.Add("topics", parameterEntryControl.DeviceTopicsBlock.SelectedTopicIds);
            this.ReportQueryParameters.Add("daterange", parameterEntryControl.ViewingPeriodBlock.ViewingPeriodDateRangeFormula);
            // The untranslated value is used to build the Grouping enum in MakeProviderRequests.
            // The translated text is kept separately for display.
            this.ReportQueryParameters.Add("aggregation", parameterEntryControl.ViewingPeriodBlock.Aggregation);
            this.ReportQueryParameters.Add("title", parameterEntryControl.ReportTitleBlock.ReportTitle);
            this.ReportQueryParameters.Add("TranslatedDeviceNames", parameterEntryControl.DeviceTopicsBlock.SelectedDeviceNames);
            this.ReportQueryParameters.Add("TranslatedTopicNames", parameterEntryControl.DeviceTopicsBlock.SelectedTopicNames);
            this.ReportQueryParameters.Add("ViewingPeriodFormula", parameterEntryControl.ViewingPeriodBlock.ViewingPeriod);
            this.ReportQueryParameters.Add("TranslatedAggregation", parameterEntryControl.ViewingPeriodBlock.AggregationsDropDownList.SelectedItem.Text);
            this.ReportQueryParameters.Add("CustomStartDate", parameterEntryControl.ViewingPeriodBlock.StartDate);
            this.ReportQueryParameters.Add("CustomEndDate", parameterEntryControl.ViewingPeriodBlock.EndDate);
        }

        /// <summary>
        /// Process the saved report configuration and put the parameters back into the Dictionary object.
        /// </summary>
        /// <param name="reportConfiguration">XML representation of the report configuration</param>
        public override void ProcessReportConfiguration(string reportConfiguration)
        {
            if (reportConfiguration == null)
            {
                throw new ArgumentNullException("reportConfiguration");
            }

            // Only elements in the root's default namespace are read, so a document using a
            // different prefix would yield only defaults.
            XElement config = XElement.Parse(reportConfiguration);

            XNamespace ns = config.GetDefaultNamespace();

            // A missing element falls back to an empty value instead of failing, so older or
            // partial configurations still load.
            ReportQueryParameters["title"] = config.Element(ns + "ReportTitle") == null ? string.Empty : config.Element(ns + "ReportTitle").Value;

            var devices = config.Element(ns + "SelectedDevices");
            ReportQueryParameters["TranslatedDeviceNames"] = devices == null ? new List<string>() : devices.Elements().Select(x => x.Value).ToList();
            var topics = config.Element(ns + "SelectedTopics");
            ReportQueryParameters["TranslatedTopicNames"] = topics == null ? new List<string>() : topics.Elements().Select(x => x.Value).ToList();
            ReportQueryParameters["ViewingPeriodFormula"] = config.Element(ns + "ViewingPeriod") == null ? string.Empty : config.Element(ns + "ViewingPeriod").Value;
            // Dates are parsed with the invariant culture to match how CreateReportConfiguration
            // writes them. If the element is missing, the default DateTime is used.
            ReportQueryParameters["CustomStartDate"] = config.Element(ns + "CustomStartDate") != null ? DateTime.Parse(config.Element(ns + "CustomStartDate").Value, CultureInfo.InvariantCulture) : new DateTime();
            ReportQueryParameters["CustomEndDate"] = config.Element(ns + "CustomEndDate") != null ? DateTime.Parse(config.Element(ns + "CustomEndDate").Value, CultureInfo.InvariantCulture) : new DateTime();
            // Restores the translated aggregation text, which is also what gets saved. The
            // untranslated aggregation key is not put in the dictionary; only the control gets it.
            ReportQueryParameters["TranslatedAggregation"] = config.Element(ns + "Aggregation") == null ? string.Empty : config.Element(ns + "Aggregation").Value;

            // Without the expected control, only the dictionary is restored.
            var multiDeviceControl = ParameterEntryControl as MultiDeviceControl;

            if (multiDeviceControl == null)
            {
                return;
            }

            multiDeviceControl.ReportTitleBlock.ReportTitle = ReportQueryParameters["title"].ToString();
            multiDeviceControl.DeviceTopicsBlock.SelectedDeviceNames = ReportQueryParameters["TranslatedDeviceNames"] as List<string>;
            multiDeviceControl.DeviceTopicsBlock.SelectedTopicNames = ReportQueryParameters["TranslatedTopicNames"] as List<string>;
            multiDeviceControl.ViewingPeriodBlock.ViewingPeriod = ReportQueryParameters["ViewingPeriodFormula"].ToString();
            multiDeviceControl.ViewingPeriodBlock.StartDate = (DateTime)ReportQueryParameters["CustomStartDate"];
            multiDeviceControl.ViewingPeriodBlock.EndDate = (DateTime)ReportQueryParameters["CustomEndDate"];
            // The saved text is the one shown, so the item showing it gives the untranslated key.
            var aggregationItem = multiDeviceControl.ViewingPeriodBlock.AggregationsDropDownList.Items.FindByText(ReportQueryParameters["TranslatedAggregation"].ToString());
            multiDeviceControl.ViewingPeriodBlock.Aggregation = aggregationItem == null ? ReportQueryParameters["TranslatedAggregation"].ToString() : aggregationItem.Value;
        }

        /// <summary>
        /// Create the report configuration from the ReportQueryParameters dictionary and
        /// any other values which are not represented in that dictionary but are extant in
        /// dependent classes of this one.
        /// </summary>
        /// <returns>The configuration structure as an XML string</returns>
        public override string CreateReportConfiguration()
        {
            // The root is created with no namespace, so ProcessReportConfiguration's default
            // namespace is empty when it reads this back.
            XDocument configurationDocument = new XDocument(new XDeclaration("1.0", null, null));

            XElement configurationElement = new XElement("ReportConfiguration");
            configurationDocument.Add(configurationElement);

            configurationElement.Add(new XElement("ReportTitle", ReportQueryParameters["title"].ToString()));

            // A missing or mistyped list is saved as an empty element instead of throwing.
            List<string> devices = ReportQueryParameters["TranslatedDeviceNames"] as List<string> ?? new List<string>();
            configurationElement.Add(new XElement("SelectedDevices", devices.ConvertAll(x => new XElement("SelectedDevice", x))));
            List<string> topics = ReportQueryParameters["TranslatedTopicNames"] as List<string> ?? new List<string>();
            configurationElement.Add(new XElement("SelectedTopics", topics.ConvertAll(x => new XElement("SelectedTopic", x))));
            configurationElement.Add(new XElement("ViewingPeriod", ReportQueryParameters["ViewingPeriodFormula"].ToString()));
            // The invariant culture keeps the saved date readable whatever the current UI culture
            // is.
            configurationElement.Add(new XElement("CustomStartDate", ((DateTime)ReportQueryParameters["CustomStartDate"]).ToString(CultureInfo.InvariantCulture)));
            configurationElement.Add(new XElement("CustomEndDate", ((DateTime)ReportQueryParameters["CustomEndDate"]).ToString(CultureInfo.InvariantCulture)));
            configurationElement.Add(new XElement("Aggregation", ReportQueryParameters["TranslatedAggregation"].ToString()));
            return configurationDocument.FormatXml();
        }

        /// <summary>
        /// Translate the parameters in the dictionary object into a format readable by the
        /// provider and place this request into the cache for subsequent retrieval from the
        /// caller. Each time this class is created a new instance of the report package
        /// will be created, and each time the provider is called, a new instance of the
        /// provider will be created.
        /// </summary>
        public override void MakeProviderRequests()
        {
            // create the enum from selected aggregation
            if (!Enum.TryParse(ReportQueryParameters["aggregation"].ToString(), out Grouping grouping))
            {
                // An aggregation value that cannot be parsed falls back to hourly grouping.
                grouping = Grouping.Hour;
            }

            // Convert the passed in dictionary into a store of data to give to the provider
            // and get a claim check. Put the claim check inside the base class dictionary, with the type
            // of data coming back. Then, when the load is done the report can retrieve the keys and types
            // and retrieve the data from the datastore inside the base class.
            ReportingHelpers.CacheNewProviderEngineRequest(
                this.ReportInstanceId,
                typeof(ReportData[]),
                "232f9643-4ead-4b92-bd35-12be1c8d6a05",
                new object[]
                {
                    ((List<string>)ReportQueryParameters["devices"]).ToArray(),
                    ((List<string>)ReportQueryParameters["topics"]).ToArray(),
                    ReportQueryParameters["daterange"].ToString(),
                    grouping,
                    CultureInfo.CurrentCulture.Name
                },
                new[] { typeof(Grouping), typeof(string), typeof(string[]) });
        }

        /// <summary>
        /// This method is sequenced after the claim check handling is fairly simple: The keys are assumed to be ordinal and the base
        /// class automatically caches the results from the providers into the session.
        /// 
        /// For this reason the results from the session always must be fetched. After this method is called thre class base
        /// will always fire an event to process the results regardless of whether or not an exception occured. If an exception is
        /// located the event is not fired. 
        /// 
        /// The refresh method fetches the cached data for the key checks and simply puts the session back into the mix.
        /// </summary>
        /// <param name="providerRequestTokens">Key value data in session</param>
        public override void SetProviderResults(Dictionary<string, Type> providerRequestTokens)
        {
            if (providerRequestTokens == null)
            {
                throw new ArgumentNullException("providerRequestTokens");
            }

            // With no tokens there is nothing to fetch, and _reportData keeps its previous value.
            if (providerRequestTokens.Keys.Count == 0)
            {
                return;
            }

            // Get the last key and extract the data out of the cache for the processing in the object store
            var requestToken = providerRequestTokens.Keys.ToList().LastOrDefault();
            this._reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(this.ReportInstanceId, requestToken);

            if (this._reportData == null)
            {
                // A null result, for example when the session cache no longer holds the data,
                // triggers a fresh request followed by one more fetch.
                this.RefreshProviderRequest();
            }
        }

        /// <summary>
        /// Refresh the cached storage data.
        /// </summary>
        private void RefreshProviderRequest()
        {
            this.MakeProviderRequests();

            // Get the last key and extract the data out of the cache for the processing in the object store
            Dictionary<string, Type> providerRequestTokens = (ReportSessionManager.GetReportSessionValue(this.ReportInstanceId, ReportingHelpers.SessionNameClaimChecks) as Dictionary<ClaimCheck, Type>).ToDictionary(kvp => kvp.Key.RequestToken, kvp => kvp.Value);

            var requestToken = providerRequestTokens.Keys.ToList().LastOrDefault();
            // This is not retried again, so _reportData can still be null after a refresh.
            this._reportData = ReportingHelpers.GetProviderEngineResult<ReportData[]>(this.ReportInstanceId, requestToken);
        }
    }
}
