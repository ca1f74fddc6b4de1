namespace Reporting.StandardReports.Common
{
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    using Reporting.Utilities.Helpers;

    /// <summary>
    /// Common class which contains the report names and parameter names.
    /// This class is used here so that we do not have to modify the report definitions
    /// and also so that the usage summary report can reutilize the members of this class.
    /// </summary>
    public static class CommonUtilities
    {
        /// <summary>
        /// Gets the name of the reports parameter that contains the report id
        /// </summary>
        public static string ReportIdParameter
        {
            get
            {
                // These names must match the parameter names declared in the report definition
                // files.
                return "reportId";
            }
        }

        /// <summary>
        /// Gets the name of the reports parameter that contains the selected grouping
        /// (a period grouping such as day, week, etc...)
        /// </summary>
        public static string PeriodGroupingReportParameter
        {
            get
            {
                return "PeriodGrouping";
            }
        }

        /// <summary>
        /// Gets the name of the reports parameter that contains the selected report title
        /// </summary>
        public static string ReportTitleParameter
        {
            get
            {
                return "ReportTitle";
            }
        }

        /// <summary>
        /// Gets the name of the Xaxis Labels Interval parameter
        /// </summary>
        public static string XAxisLabelsInterval
        {
            get
            {
                return "XAxisLabelsInterval";
            }
        }

        #region Static utilities

        /// <summary>
        /// Create table containing all the localized strings to be used in the report.
        /// This table is to be consumed by the ReportDefinition for localization.
        /// In case of multiple reports this table has been made common for all of them.
        /// </summary>
        /// <returns>The table of strings to be used in the ReportDefinition</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This table is later used to hand off to the report runtime.")]
        internal static DataTable GetReportDefinitionLocalizedStrings()
        {
            DataTable dtLocalizedStringTable = new DataTable("localizedStrings");
            // An invariant locale keeps the table's behaviour the same under any UI culture. Only
            // the string values are localized.
            dtLocalizedStringTable.Locale = CultureInfo.InvariantCulture;

            // Add columns.
            dtLocalizedStringTable.Columns.Add("IntervalTotal");
            dtLocalizedStringTable.Columns.Add("Measurement");
            dtLocalizedStringTable.Columns.Add("NoReportDataAvailable");
            dtLocalizedStringTable.Columns.Add("PeriodTotals");
            dtLocalizedStringTable.Columns.Add("Source");
            dtLocalizedStringTable.Columns.Add("Timestamp");
            dtLocalizedStringTable.Columns.Add("UsageSummary");

            // Add report strings with localized values to the row
            dtLocalizedStringTable.Rows.Add(
                Localization.Resources().TryGetValue("IntervalTotal", "Interval Total"),
                Localization.Resources().TryGetValue("Measurement", "Measurement"),
                Localization.Resources().TryGetValue("NoReportDataAvailable", "No Report Data Available"),
                Localization.Resources().TryGetValue("PeriodTotals", "Period Totals"),
                Localization.Resources().TryGetValue("Source", "Source"),
                Localization.Resources().TryGetValue("Timestamp", "Timestamp"),
                Localization.Resources().TryGetValue("UsageSummary", "UsageSummary"));

            return dtLocalizedStringTable;
        }
        #endregion
    }
}
