// Stand-in for the reporting host's SDK (Reporting.Utilities.Common): the data contracts that
// travel between the provider engine and the report packages.
namespace Reporting.Utilities.Common
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public enum Grouping
    {
        Periodically,
        FifteenMinute,
        Hour,
        Day,
        Week,
        Month,
        Year
    }

    public enum AggregationMethod
    {
        All,
        Avg,
        Max,
        Min,
        Sum,
        Start,
        End
    }

    /// <summary>
    /// One value of a series, labeled with its time bin or timestamp.
    /// </summary>
    [DataContract(Namespace = "Reporting.Utilities.Common")]
    public class LabeledValue
    {
        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public double Value { get; set; }
    }

    [DataContract(Namespace = "Reporting.Utilities.Common")]
    public class LabeledValueSeries
    {
        [DataMember]
        public List<LabeledValue> Values { get; set; }
    }
}
