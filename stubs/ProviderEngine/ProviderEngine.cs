// Stand-in for the host's provider engine (Framework.Interfaces.ProviderEngine): it answers each
// request as it is cached, by its request type id, from the historian stand-in, and keeps the
// answer serialized with the DataContractSerializer (as the real engine sends it over the wire)
// under the claim check's token.
namespace Framework.Interfaces.ProviderEngine
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using Historian;
    using Reporting.Utilities.Common;

    /// <summary>
    /// The receipt for a provider request; its token fetches the result.
    /// </summary>
    public class ClaimCheck
    {
        public ClaimCheck(string requestToken)
        {
            RequestToken = requestToken;
        }

        public string RequestToken { get; private set; }
    }

    public static class ProviderRequestEngine
    {
        private static readonly Dictionary<string, Func<object[], object>> Providers = new Dictionary<string, Func<object[], object>>
        {
            // device ids, topic ids, date range formula, grouping, culture name
            { "232f9643-4ead-4b92-bd35-12be1c8d6a05", a => HistorianProviders.Read((string[])a[0], (string[])a[1], (string)a[2], (Grouping)a[3], (string)a[4]) },
            // device ids, topic ids, date range formula, culture name: every logged sample
            { "b2861dea-39de-4ef3-aacd-256bf58ac80f", a => HistorianProviders.Read((string[])a[0], (string[])a[1], (string)a[2], Grouping.Periodically, (string)a[3]) }
        };

        private static readonly ConcurrentDictionary<string, string> Results = new ConcurrentDictionary<string, string>();

        public static ClaimCheck Request(string providerRequestType, object[] arguments, Type[] knownTypes)
        {
            Func<object[], object> provider;
            if (!Providers.TryGetValue(providerRequestType, out provider))
            {
                throw new ArgumentException("No provider answers request type " + providerRequestType, "providerRequestType");
            }

            // The arguments cross the wire too, so they must serialize with the known types given.
            var answer = provider((object[])RoundTrip(arguments, typeof(object[]), knownTypes));
            var claimCheck = new ClaimCheck(Guid.NewGuid().ToString());
            Results[claimCheck.RequestToken] = Serialize(answer, answer.GetType(), knownTypes);
            return claimCheck;
        }

        /// <summary>
        /// The serialized result held under the token, or null where there is none.
        /// </summary>
        public static string GetResult(string requestToken)
        {
            string result;
            return requestToken != null && Results.TryGetValue(requestToken, out result) ? result : null;
        }

        private static string Serialize(object value, Type type, Type[] knownTypes)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
            {
                new DataContractSerializer(type, knownTypes).WriteObject(writer, value);
            }

            return text.ToString();
        }

        private static object RoundTrip(object value, Type type, Type[] knownTypes)
        {
            using (var reader = XmlReader.Create(new StringReader(Serialize(value, type, knownTypes))))
            {
                return new DataContractSerializer(type, knownTypes).ReadObject(reader);
            }
        }
    }

    /// <summary>
    /// The providers' answer: the same data contract (name, namespace and members) as the
    /// report packages' ReportData.
    /// </summary>
    [DataContract(Name = "ReportData", Namespace = "Providers.Reporting.Common")]
    internal class ProviderReportData
    {
        [DataMember]
        public HashSet<string> CumulativeTopics;

        [DataMember]
        public List<string> OrderedTimeBins;

        [DataMember]
        public Grouping PeriodGrouping;

        [DataMember]
        public Dictionary<string, string> Topics;

        [DataMember]
        public Dictionary<string, string> Units;

        [DataMember]
        public string Device;

        [DataMember]
        public Dictionary<string, AggregationMethod> AggregationMethods;

        [DataMember]
        public Dictionary<string, Dictionary<string, LabeledValueSeries>> Samples;

        [DataMember]
        public DateTimeOffset DataStartTime;

        [DataMember]
        public DateTimeOffset DataEndTime;
    }

    /// <summary>
    /// One ReportData per device asked for, over the date range formula's range (local time):
    /// each topic's samples binned by the grouping, or one value per logged sample for
    /// Periodically. A bin is labeled with its start, written in the request's culture with its
    /// UTC offset.
    /// </summary>
    internal static class HistorianProviders
    {
        internal static ProviderReportData[] Read(string[] deviceIds, string[] topicIds, string dateRangeFormula, Grouping grouping, string cultureName)
        {
            var culture = CultureInfo.GetCultureInfo(cultureName);
            var historian = SampleHistorian.Load();
            var range = GetDateRange(dateRangeFormula);
            var start = Local(range.Item1);
            var end = Local(range.Item2);
            var topics = topicIds.Select(id => historian.Topics.First(t => t.Id == id)).ToList();

            return deviceIds.Select(deviceId =>
            {
                var samples = historian.Samples
                    .Where(s => s.DeviceId == deviceId && topicIds.Contains(s.TopicId) && s.Time >= start && s.Time < end)
                    .OrderBy(s => s.Time)
                    .ToList();
                var data = new ProviderReportData
                {
                    Device = historian.Devices.First(d => d.Id == deviceId).Name,
                    PeriodGrouping = grouping,
                    DataStartTime = start,
                    DataEndTime = end,
                    Topics = topics.ToDictionary(t => t.Id, t => t.Name),
                    Units = topics.ToDictionary(t => t.Id, t => t.Unit),
                    AggregationMethods = topics.ToDictionary(t => t.Id, t => t.AggregationMethod),
                    CumulativeTopics = new HashSet<string>(topics.Where(t => t.Cumulative).Select(t => t.Id)),
                    Samples = new Dictionary<string, Dictionary<string, LabeledValueSeries>>(),
                    OrderedTimeBins = grouping == Grouping.Periodically
                        ? samples.Select(s => s.Time.ToString(culture)).Distinct().ToList()
                        : Bins(range.Item1, range.Item2, grouping, culture).Select(b => Label(b, culture)).ToList()
                };

                foreach (var topic in topics)
                {
                    var topicSamples = samples.Where(s => s.TopicId == topic.Id);
                    var values = grouping == Grouping.Periodically
                        ? topicSamples.Select(s => new LabeledValue { Identifier = s.Time.ToString(culture), Value = s.Value })
                        : topicSamples
                            .GroupBy(s => BinStart(s.Time.LocalDateTime, grouping, culture))
                            .Select(g => new LabeledValue { Identifier = Label(g.Key, culture), Value = Aggregate(topic, g.Select(s => s.Value).ToList()) });
                    data.Samples[topic.Id] = new Dictionary<string, LabeledValueSeries>
                    {
                        { topic.Cumulative ? "cumu" : "std", new LabeledValueSeries { Values = values.ToList() } }
                    };
                }

                return data;
            }).ToArray();
        }

        /// <summary>
        /// The local start and end of a date range formula: Today, Yesterday, Last7Days or Custom|start|end.
        /// </summary>
        private static Tuple<DateTime, DateTime> GetDateRange(string dateRangeFormula)
        {
            var parts = dateRangeFormula.Split('|');
            var today = DateTime.Today;
            switch (parts[0])
            {
                case "Today":
                    return Tuple.Create(today, today.AddDays(1));
                case "Yesterday":
                    return Tuple.Create(today.AddDays(-1), today);
                case "Last7Days":
                    return Tuple.Create(today.AddDays(-6), today.AddDays(1));
                case "Custom":
                    return Tuple.Create(DateTime.Parse(parts[1], CultureInfo.InvariantCulture), DateTime.Parse(parts[2], CultureInfo.InvariantCulture));
                default:
                    throw new ArgumentException("Unknown viewing period: " + dateRangeFormula, "dateRangeFormula");
            }
        }

        private static DateTimeOffset Local(DateTime time)
        {
            return new DateTimeOffset(time, TimeZoneInfo.Local.GetUtcOffset(time));
        }

        private static string Label(DateTime binStart, CultureInfo culture)
        {
            return Local(binStart).ToString(culture);
        }

        private static IEnumerable<DateTime> Bins(DateTime start, DateTime end, Grouping grouping, CultureInfo culture)
        {
            for (var bin = BinStart(start, grouping, culture); bin < end; bin = NextBin(bin, grouping))
            {
                yield return bin;
            }
        }

        private static DateTime BinStart(DateTime time, Grouping grouping, CultureInfo culture)
        {
            switch (grouping)
            {
                case Grouping.FifteenMinute:
                    return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute / 15 * 15, 0);
                case Grouping.Hour:
                    return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0);
                case Grouping.Week:
                    return time.Date.AddDays(-(((int)time.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
                case Grouping.Month:
                    return new DateTime(time.Year, time.Month, 1);
                case Grouping.Year:
                    return new DateTime(time.Year, 1, 1);
                default:
                    return time.Date;
            }
        }

        private static DateTime NextBin(DateTime bin, Grouping grouping)
        {
            switch (grouping)
            {
                case Grouping.FifteenMinute:
                    return bin.AddMinutes(15);
                case Grouping.Hour:
                    return bin.AddHours(1);
                case Grouping.Week:
                    return bin.AddDays(7);
                case Grouping.Month:
                    return bin.AddMonths(1);
                case Grouping.Year:
                    return bin.AddYears(1);
                default:
                    return bin.AddDays(1);
            }
        }

        /// <summary>
        /// A bin's value: the topic's aggregation method over its samples (All and Avg: the
        /// average), or their sum for a cumulative topic.
        /// </summary>
        private static double Aggregate(SampleHistorian.Topic topic, List<double> values)
        {
            if (topic.Cumulative)
            {
                return values.Sum();
            }

            switch (topic.AggregationMethod)
            {
                case AggregationMethod.Max:
                    return values.Max();
                case AggregationMethod.Min:
                    return values.Min();
                case AggregationMethod.Sum:
                    return values.Sum();
                case AggregationMethod.Start:
                    return values.First();
                case AggregationMethod.End:
                    return values.Last();
                default:
                    return values.Average();
            }
        }
    }
}
