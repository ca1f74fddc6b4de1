// Stand-in for the report engine (DataDynamics.Reports): a plain renderer, not a rebuilt engine.
// It loads a report definition (.rdlx) of the plainest form:
//   <Report>
//     <ReportParameters><ReportParameter Name="..."><DefaultValue>...</DefaultValue></ReportParameter></ReportParameters>
//     <DataSets><DataSet Name="..." /></DataSets>
//     <Body><ReportItems>List (with ReportItems), Chart (ChartData/ChartSeries/DataPoints/DataPoint/Marker/Size) or any other item</ReportItems></Body>
//   </Report>
// holds its object model, asks the host for each data set through LocateDataSource, and renders
// as plain text (DataDynamics.Reports.Presentation).
namespace DataDynamics.Reports
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Xml.Linq;
    using DataDynamics.Reports.Extensibility.Definition;
    using DataDynamics.Reports.Extensibility.Definition.Components;
    using DataDynamics.Reports.ReportObjectModel;

    public class ReportDefinition
    {
        public ReportDefinition(string fileName)
        {
            var root = XElement.Load(fileName);
            ParameterDefaults = root.Elements("ReportParameters").Elements("ReportParameter")
                .Select(p => new KeyValuePair<string, object>((string)p.Attribute("Name"), (string)p.Element("DefaultValue")))
                .ToList();
            DataSetNames = root.Elements("DataSets").Elements("DataSet").Select(d => (string)d.Attribute("Name")).ToList();
            Report = new Report { Body = new ReportComponentContainer { Name = "Body", ReportItems = ReadItems(root.Element("Body")) } };
        }

        public Report Report { get; private set; }

        internal List<KeyValuePair<string, object>> ParameterDefaults { get; private set; }

        internal List<string> DataSetNames { get; private set; }

        private static List<ReportItem> ReadItems(XElement container)
        {
            var items = new List<ReportItem>();
            foreach (var item in container.Elements("ReportItems").Elements())
            {
                var name = (string)item.Attribute("Name");
                switch (item.Name.LocalName)
                {
                    case "List":
                        items.Add(new List { Name = name, ReportItems = ReadItems(item) });
                        break;
                    case "Chart":
                        items.Add(new Chart
                        {
                            Name = name,
                            ChartData = item.Elements("ChartData").Elements("ChartSeries").Select(s => new ChartSeries
                            {
                                DataPoints = s.Elements("DataPoints").Elements("DataPoint").Select(p => new DataPoint
                                {
                                    Marker = new Marker { Size = new Length((string)p.Element("Marker").Element("Size")) }
                                }).ToList()
                            }).ToList()
                        });
                        break;
                    default:
                        items.Add(new ReportItem { Name = name });
                        break;
                }
            }

            return items;
        }
    }

    public class ReportRuntime
    {
        public ReportRuntime(ReportDefinition reportDefinition)
        {
            ReportDefinition = reportDefinition;
            Parameters = new ReportParameterCollection();
            foreach (var parameter in reportDefinition.ParameterDefaults)
            {
                Parameters.Add(new ReportParameter { Name = parameter.Key, CurrentValue = parameter.Value });
            }
        }

        public event EventHandler<LocateDataSourceEventArgs> LocateDataSource;

        public ReportDefinition ReportDefinition { get; private set; }

        public ReportParameterCollection Parameters { get; private set; }

        /// <summary>
        /// Raises LocateDataSource once for each data set of the definition and gathers what the
        /// handlers hand back (null where none does).
        /// </summary>
        internal List<KeyValuePair<string, object>> LocateDataSources()
        {
            var data = new List<KeyValuePair<string, object>>();
            foreach (var dataSetName in ReportDefinition.DataSetNames)
            {
                var args = new LocateDataSourceEventArgs(dataSetName);
                var handler = LocateDataSource;
                if (handler != null)
                {
                    handler(this, args);
                }

                data.Add(new KeyValuePair<string, object>(dataSetName, args.Data));
            }

            return data;
        }
    }

    public class ReportParameter
    {
        public string Name { get; set; }

        public object CurrentValue { get; set; }
    }

    public class ReportParameterCollection : KeyedCollection<string, ReportParameter>
    {
        protected override string GetKeyForItem(ReportParameter item)
        {
            return item.Name;
        }
    }

    public class LocateDataSourceEventArgs : EventArgs
    {
        public LocateDataSourceEventArgs(string dataSetName)
        {
            DataSetName = dataSetName;
        }

        public string DataSetName { get; private set; }

        /// <summary>
        /// Set by the handler: the data of the data set.
        /// </summary>
        public object Data { get; set; }
    }
}

namespace DataDynamics.Reports.Extensibility.Definition
{
    using System.Collections.Generic;

    public class Report
    {
        public ReportComponentContainer Body { get; set; }
    }

    public class ReportItem
    {
        public string Name { get; set; }
    }

    public class ReportComponentContainer : ReportItem
    {
        public List<ReportItem> ReportItems { get; set; }
    }
}

namespace DataDynamics.Reports.Extensibility.Definition.Components
{
    using System.Collections.Generic;
    using DataDynamics.Reports.ReportObjectModel;

    public class List : ReportComponentContainer
    {
    }

    public class Chart : ReportItem
    {
        public List<ChartSeries> ChartData { get; set; }
    }

    public class ChartSeries
    {
        public List<DataPoint> DataPoints { get; set; }
    }

    public class DataPoint
    {
        public Marker Marker { get; set; }
    }

    public class Marker
    {
        public Length Size { get; set; }
    }
}

namespace DataDynamics.Reports.ReportObjectModel
{
    /// <summary>
    /// A size written with its unit, such as "6pt".
    /// </summary>
    public class Length
    {
        private readonly string _value;

        public Length(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}

namespace DataDynamics.Reports.Presentation
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using DataDynamics.Reports.Extensibility.Definition;
    using DataDynamics.Reports.Extensibility.Definition.Components;

    /// <summary>
    /// Renders a report as plain text: each parameter's current value, each data set's columns and
    /// rows, and each chart's marker size.
    /// </summary>
    public static class TextReportRenderer
    {
        public static void Render(ReportRuntime reportRuntime, TextWriter writer)
        {
            foreach (var parameter in reportRuntime.Parameters)
            {
                writer.WriteLine("{0}: {1}", parameter.Name, Text(parameter.CurrentValue));
            }

            foreach (var dataSet in reportRuntime.LocateDataSources())
            {
                writer.WriteLine();
                writer.WriteLine("[{0}]", dataSet.Key);
                var table = dataSet.Value as DataTable;
                if (table == null)
                {
                    writer.WriteLine("(no data)");
                    continue;
                }

                writer.WriteLine(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows)
                {
                    writer.WriteLine(string.Join(" | ", row.ItemArray.Select(Text)));
                }
            }

            WriteCharts(reportRuntime.ReportDefinition.Report.Body, writer);
        }

        private static void WriteCharts(ReportComponentContainer container, TextWriter writer)
        {
            foreach (var item in container.ReportItems)
            {
                var chart = item as Chart;
                if (chart != null)
                {
                    writer.WriteLine();
                    writer.WriteLine("Chart {0}: marker size {1}", chart.Name, string.Join(", ", chart.ChartData.SelectMany(s => s.DataPoints).Select(p => p.Marker.Size)));
                }

                var inner = item as ReportComponentContainer;
                if (inner != null)
                {
                    WriteCharts(inner, writer);
                }
            }
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }
}
