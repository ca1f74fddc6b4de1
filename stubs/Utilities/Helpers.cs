// Stand-in for the reporting host's SDK (Reporting.Utilities.Helpers): the string table, the
// report session and the hand-off of provider requests to the provider engine stand-in.
namespace Reporting.Utilities.Helpers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Runtime.Serialization;
    using System.Xml;
    using System.Xml.Linq;
    using Framework.Interfaces.ProviderEngine;

    public static class Localization
    {
        /// <summary>
        /// The host's string table for the current UI culture.
        /// </summary>
        public static LocalizedResources Resources()
        {
            return new LocalizedResources(CultureInfo.CurrentUICulture);
        }
    }

    /// <summary>
    /// The strings of every loaded assembly that carries a string resource named after itself
    /// (Assembly.Assembly.resources), such as a report package's own .resx.
    /// </summary>
    public class LocalizedResources
    {
        private readonly CultureInfo _culture;

        public LocalizedResources(CultureInfo culture)
        {
            _culture = culture;
        }

        public string TryGetValue(string key, string defaultValue)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                var baseName = assembly.GetName().Name + "." + assembly.GetName().Name;
                if (assembly.GetManifestResourceNames().Contains(baseName + ".resources"))
                {
                    var value = new ResourceManager(baseName, assembly).GetString(key, _culture);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return defaultValue;
        }
    }

    /// <summary>
    /// Values kept for each report instance, got and set by name.
    /// </summary>
    public static class ReportSessionManager
    {
        private static readonly ConcurrentDictionary<Tuple<Guid, string>, object> Values = new ConcurrentDictionary<Tuple<Guid, string>, object>();

        public static object GetReportSessionValue(Guid reportInstanceId, string name)
        {
            object value;
            Values.TryGetValue(Tuple.Create(reportInstanceId, name), out value);
            return value;
        }

        public static void SetReportSessionValue(Guid reportInstanceId, string name, object value)
        {
            Values[Tuple.Create(reportInstanceId, name)] = value;
        }
    }

    public static class ReportingHelpers
    {
        /// <summary>
        /// The session value holding the report's claim checks (claim -> result type), in request order.
        /// </summary>
        public const string SessionNameClaimChecks = "ProviderEngineClaimChecks";

        public static void CacheNewProviderEngineRequest(Guid reportInstanceId, Type resultType, string providerRequestType, object[] arguments, Type[] knownTypes)
        {
            var claimCheck = ProviderRequestEngine.Request(providerRequestType, arguments, knownTypes);
            var claimChecks = ReportSessionManager.GetReportSessionValue(reportInstanceId, SessionNameClaimChecks) as Dictionary<ClaimCheck, Type>;
            if (claimChecks == null)
            {
                claimChecks = new Dictionary<ClaimCheck, Type>();
                ReportSessionManager.SetReportSessionValue(reportInstanceId, SessionNameClaimChecks, claimChecks);
            }

            claimChecks.Add(claimCheck, resultType);
        }

        /// <summary>
        /// The engine's result for the token, deserialized into T; null where the engine holds none.
        /// </summary>
        public static T GetProviderEngineResult<T>(Guid reportInstanceId, string requestToken) where T : class
        {
            var result = ProviderRequestEngine.GetResult(requestToken);
            if (result == null)
            {
                return null;
            }

            using (var reader = XmlReader.Create(new StringReader(result)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }

        public static string FormatXml(this XDocument document)
        {
            return document.Declaration + Environment.NewLine + document;
        }
    }
}
