// Stand-in for the historian that the host's providers and device tree read: a plain-text samples
// file whose path the SamplesFile setting gives. Each line is one of
//   device,<id>,<name>,<deleted: true|false>
//   topic,<id>,<name>,<unit>,<metadata entries separated by ;>,<AggregationMethod>,<cumulative: true|false>
//   sample,<device id>,<topic id>,<timestamp with its UTC offset>,<value>
// and any other line is passed over.
namespace Historian
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Reporting.Utilities.Common;

    public class SampleHistorian
    {
        private SampleHistorian()
        {
            Devices = new List<Device>();
            Topics = new List<Topic>();
            Samples = new List<Sample>();
        }

        /// <summary>
        /// The setting: the path of the samples file.
        /// </summary>
        public static string SamplesFile { get; set; }

        public List<Device> Devices { get; private set; }

        public List<Topic> Topics { get; private set; }

        public List<Sample> Samples { get; private set; }

        public static SampleHistorian Load()
        {
            var historian = new SampleHistorian();
            foreach (var line in File.ReadAllLines(SamplesFile))
            {
                var f = line.Split(',');
                switch (f[0].Trim())
                {
                    case "device":
                        historian.Devices.Add(new Device { Id = f[1], Name = f[2], Deleted = bool.Parse(f[3]) });
                        break;
                    case "topic":
                        historian.Topics.Add(new Topic
                        {
                            Id = f[1],
                            Name = f[2],
                            Unit = f[3],
                            Metadata = f[4].Split(';'),
                            AggregationMethod = (AggregationMethod)Enum.Parse(typeof(AggregationMethod), f[5]),
                            Cumulative = bool.Parse(f[6])
                        });
                        break;
                    case "sample":
                        historian.Samples.Add(new Sample
                        {
                            DeviceId = f[1],
                            TopicId = f[2],
                            Time = DateTimeOffset.Parse(f[3], CultureInfo.InvariantCulture),
                            Value = double.Parse(f[4], CultureInfo.InvariantCulture)
                        });
                        break;
                }
            }

            return historian;
        }

        public class Device
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public bool Deleted { get; set; }
        }

        public class Topic
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Unit { get; set; }

            public string[] Metadata { get; set; }

            public AggregationMethod AggregationMethod { get; set; }

            public bool Cumulative { get; set; }
        }

        public class Sample
        {
            public string DeviceId { get; set; }

            public string TopicId { get; set; }

            public DateTimeOffset Time { get; set; }

            public double Value { get; set; }
        }
    }
}
