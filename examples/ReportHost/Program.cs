// An example of the reporting host's part, through the real packages and the stand-ins: it
// composes the report packages with MEF, shows a package's parameter form, and runs a report from a
// saved configuration to plain text.
namespace ReportHost
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Linq;
    using System.Web.UI;
    using DataDynamics.Reports;
    using DataDynamics.Reports.Presentation;
    using Framework.Interfaces.ProviderEngine;
    using Historian;
    using Reporting.Utilities;
    using Reporting.Utilities.Helpers;

    /// <summary>
    /// Command-line host: it composes every IReportPackage export found in the executable's folder,
    /// then lists them, renders one package's parameter form as HTML, or runs one package from a
    /// saved configuration.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: ReportHost list | form <ReportType> | run <ReportType> <configuration.xml> [samples file]";

        private static int Main(string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // This is set before the packages are composed, so anything that loads the historian
            // from here on reads this file; with no fourth argument it is samples.csv beside the
            // executable.
            SampleHistorian.SamplesFile = args.Length > 3 ? args[3] : Path.Combine(folder, "samples.csv");
            // DirectoryCatalog scans the assemblies in that folder, and each command below works
            // on the same package instances it creates.
            var packages = new CompositionContainer(new DirectoryCatalog(folder)).GetExportedValues<IReportPackage>();

            var command = args.Length > 0 ? args[0] : string.Empty;
            if (command == "list")
            {
                foreach (var package in packages)
                {
                    Console.WriteLine("{0}\t{1}\t{2}", package.ReportType, package.ReportDisplayTitle, package.ReportDefinitionFileName);
                }

                return 0;
            }

            // FirstOrDefault gives null when no package's ReportType equals the argument exactly,
            // for example "form Energy" with no such package. That case falls through to the usage
            // message.
            var chosen = args.Length > 1 ? packages.FirstOrDefault(p => p.ReportType == args[1]) : null;
            if (chosen != null && command == "form")
            {
                using (var writer = new HtmlTextWriter(Console.Out))
                {
                    chosen.ParameterEntryControl.RenderControl(writer);
                }

                Console.WriteLine();
                return 0;
            }

            // Run needs a third argument, the configuration file; a fourth argument, if given, has
            // already been taken as the samples file.
            if (chosen != null && command == "run" && args.Length > 2)
            {
                return Run(chosen, File.ReadAllText(args[2]));
            }

            Console.Error.WriteLine(Usage);
            // Exit codes: 0 on success, 1 when the form fails validation, 2 for a bad command
            // line.
            return 2;
        }

        /// <summary>
        /// The order of steps matters. The configuration fills the form before it is validated,
        /// provider results are handed back before the runtime exists, and the data handler is
        /// attached before rendering, which raises LocateDataSource once per data set.
        /// </summary>
        private static int Run(IReportPackage package, string configuration)
        {
            package.ProcessReportConfiguration(configuration);
            var errors = new Collection<string>();
            // The errors go to standard error, and no provider request is made for an invalid
            // form.
            if (!package.ParameterEntryControl.Validate(errors))
            {
                foreach (var error in errors)
                {
                    Console.Error.WriteLine(error);
                }

                return 1;
            }

            package.InitializeReportParameters();
            package.MakeProviderRequests();
            // The session entry is mapped from claim check to request token, keeping each token's
            // result type.
            var claimChecks = (Dictionary<ClaimCheck, Type>)ReportSessionManager.GetReportSessionValue(package.ReportInstanceId, ReportingHelpers.SessionNameClaimChecks);
            package.SetProviderResults(claimChecks.ToDictionary(c => c.Key.RequestToken, c => c.Value));

            // The definition file is looked up beside the package's own assembly, not beside the
            // host.
            var definitionFolder = Path.GetDirectoryName(package.GetType().Assembly.Location);
            var runtime = new ReportRuntime(new ReportDefinition(Path.Combine(definitionFolder, package.ReportDefinitionFileName)));
            package.ConditionReportRuntimeObject(runtime);
            runtime.LocateDataSource += (sender, e) => e.Data = package.GetReportData(e);
            TextReportRenderer.Render(runtime, Console.Out);

            Console.WriteLine();
            // The configuration is written out after the report, so this output can be saved and
            // given back to run.
            Console.WriteLine(package.CreateReportConfiguration());
            return 0;
        }
    }
}
