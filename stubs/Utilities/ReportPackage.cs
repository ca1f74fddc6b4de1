// Stand-in for the reporting host's SDK (Reporting.Utilities): the contract a report package
// exports through MEF and the base class the packages derive from.
namespace Reporting.Utilities
{
    using System;
    using System.Collections.Generic;
    using DataDynamics.Reports;
    using Reporting.Utilities.Controls.Primitives;

    /// <summary>
    /// What the host calls on each report package it discovers.
    /// </summary>
    public interface IReportPackage
    {
        Guid ReportInstanceId { get; }

        Dictionary<string, object> ReportQueryParameters { get; }

        string ReportType { get; }

        string ReportDisplayTitle { get; }

        string ReportDefinitionFileName { get; }

        ControlBase ParameterEntryControl { get; }

        object GetReportData(LocateDataSourceEventArgs args);

        void ConditionReportRuntimeObject(ReportRuntime reportRuntime);

        void InitializeReportParameters();

        void ProcessReportConfiguration(string reportConfiguration);

        string CreateReportConfiguration();

        void MakeProviderRequests();

        void SetProviderResults(Dictionary<string, Type> providerRequestTokens);
    }

    /// <summary>
    /// Holds what every package shares: its instance id, its query parameters and its entry control.
    /// </summary>
    public abstract class ReportPackageBase : IReportPackage
    {
        protected ControlBase _parameterEntryControl;

        protected ReportPackageBase()
        {
            ReportInstanceId = Guid.NewGuid();
            ReportQueryParameters = new Dictionary<string, object>();
        }

        public Guid ReportInstanceId { get; private set; }

        public Dictionary<string, object> ReportQueryParameters { get; private set; }

        public abstract string ReportType { get; }

        public abstract string ReportDisplayTitle { get; }

        public abstract string ReportDefinitionFileName { get; }

        public abstract ControlBase ParameterEntryControl { get; }

        public abstract object GetReportData(LocateDataSourceEventArgs args);

        public abstract void ConditionReportRuntimeObject(ReportRuntime reportRuntime);

        public abstract void InitializeReportParameters();

        public abstract void ProcessReportConfiguration(string reportConfiguration);

        public abstract string CreateReportConfiguration();

        public abstract void MakeProviderRequests();

        public abstract void SetProviderResults(Dictionary<string, Type> providerRequestTokens);
    }
}
