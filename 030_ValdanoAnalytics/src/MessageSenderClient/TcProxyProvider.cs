using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

using log4net;
using log4net.Repository.Hierarchy;

using Microsoft.Win32;

using Valdano.Analytics.MessageModel;
using Valdano.Analytics.SelfDiagnosis;

using Logger = log4net.LogManager;

namespace Valdano.Analytics.MessageSenderClient
{
    internal class TcProxyProvider
    {
        private static readonly ILog mLogger = Logger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so the report happens once per process; it is set only after the send completes,
        /// so a send that throws leaves it false for a later retry.
        /// </summary>
        private static bool ProxyConfigAlreadySent { get; set; }

        // byte index of the length variable in the binary proxy config
        private const int PROXY_LENGTH_INDEX = 12;
        // byte index at which the proxy value starts in the binary proxy config
        private const int PROXY_START_INDEX = 16;

        internal static List<TcProxy> GetProxies()
        {
            // The direct entry has a null Value, which TcMessageHttpClient turns into no explicit
            // proxy, and it is tried first.
            var proxies = new List<TcProxy>
            {
                new TcProxy { Source = "noproxy", Value = null }
            };

            try
            {
                var registryProxy = CheckRegistryForProxy(new RegistryProvider());
                if (registryProxy != null)
                {
                    proxies.Add(new TcProxy { Source = "registry", Value = registryProxy });
                }
            }
            catch (Exception x)
            {
                mLogger.Debug("Error on trying to locate registry proxy.", x);
            }

            try
            {
                var telepresenceProxy = CheckTelepresenceConfigForProxy();
                if (telepresenceProxy != null)
                {
                    proxies.Add(new TcProxy { Source = "telepresence", Value = telepresenceProxy });
                }
            }
            catch (Exception x)
            {
                mLogger.Debug("Error on trying to locate telepresence proxy.", x);
            }

            try
            {
                var deviceGateProxy = CheckDeviceGateConfigForProxy();
                if (deviceGateProxy != null)
                {
                    proxies.Add(new TcProxy { Source = "devicegate", Value = deviceGateProxy });
                }
            }
            catch (Exception x)
            {
                mLogger.Debug("Error on trying to locate devicegate proxy.", x);
            }

            return proxies;
        }

        internal static void ReportProxyConfiguration(List<TcProxy> proxies)
        {
            if (!ProxyConfigAlreadySent)
            {
                mLogger.Debug("Reporting proxy configuration via self diagnosis.");

                TcSelfDiagnosis.SendMessage(new TcProxyConfigurationSelfDiagnosisMessage(proxies)).Wait();

                ProxyConfigAlreadySent = true;
            }
        }

        internal static List<TcProxy> SortProxies(List<TcProxy> proxies, TcProxy preferredProxy)
        {
            // If the preferred entry is already first, the same list comes back; otherwise a new
            // list starts with it and keeps the rest in their order. For example, [noproxy,
            // registry, devicegate] with registry preferred gives [registry, noproxy, devicegate].
            if (preferredProxy == proxies.First())
            {
                return proxies;
            }

            var toReturn = new List<TcProxy>();
            toReturn.Add(preferredProxy);
            // Filtering by Source also drops any other entry that shares the preferred entry's
            // Source; GetProxies adds each source only once.
            foreach (var proxy in proxies.Where(p => p.Source != preferredProxy.Source))
            {
                toReturn.Add(proxy);
            }

            return toReturn;
        }

        internal static string CheckRegistryForProxy(IRegistryProvider registryProvider)
        {
            try
            {
                var proxyInfo = registryProvider.GetValue(
                    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections",
                    "WinHttpSettings",
                    RegistryValueKind.None);

                // A returned RegistryValueKind.None, the same kind that was passed in, is taken to
                // mean the value is absent.
                if (object.Equals(RegistryValueKind.None, proxyInfo))
                {
                    return null;
                }

                // A value of another type makes the cast throw; the catch below logs it and
                // returns null, as it does for an array too short to index.
                var bytes = (byte[])proxyInfo;

                // check if any proxy is in the bytes array
                var length = bytes[TcProxyProvider.PROXY_LENGTH_INDEX];
                // The length is a single unsigned byte, so this test only rejects zero, and a
                // proxy string is at most 255 bytes long.
                if (length <= 0)
                {
                    return null;
                }

                // For example, a length byte of 10 takes bytes 16 through 25; Take stops early if
                // the array ends first.
                var proxyBytes = bytes.Skip(TcProxyProvider.PROXY_START_INDEX).Take(length);
                var proxy = Encoding.Default.GetString(proxyBytes.ToArray());

                // check if proxy is empty or does not contain scheme
                if (string.IsNullOrEmpty(proxy))
                {
                    proxy = null;
                }
                else if (!proxy.StartsWith("http://") && !proxy.StartsWith("https://"))
                {
                    proxy = "http://" + proxy;
                }

                return proxy;
            }
            catch (Exception x)
            {
                mLogger.Error("Error getting proxy from registry", x);
                return null;
            }
        }

        internal static string CheckTelepresenceConfigForProxy()
        {
            const string PATH = @"C:\VALDANO\Tools\TelepresenceManager\settings\telepresence_proxy.conf";

            if (File.Exists(PATH))
            {
                // There is no try block here: a failed file read propagates to the catch in
                // GetProxies.
                var fileContent = File.ReadAllText(PATH);
                return ReadTelepresenceConfigForProxy(fileContent);
            }

            return null;
        }

        private static string CheckDeviceGateConfigForProxy()
        {
            const string PATH = @"C:\Valdano\DeviceGate\Valdano.DeviceGateService.exe.config";

            if (File.Exists(PATH))
            {
                var fileContent = File.ReadAllText(PATH);
                return ReadDeviceGateConfigForProxy(fileContent);
            }

            return null;
        }

        internal static string ReadDeviceGateConfigForProxy(string deviceGateConfigContent)
        {
            string proxy = null;

            // Invalid XML, or a matching element without a value attribute, throws inside this try
            // and leaves proxy null.
            try
            {
                using (TextReader reader = new StringReader(deviceGateConfigContent))
                {
                    var elements = XDocument.Load(reader).Descendants().Where(x => x.Attribute("key")?.Value == "ProxyUrl");
                    var element = elements.FirstOrDefault();
                    if (element != null)
                    {
                        proxy = element.Attribute("value").Value;

                        // check if proxy is empty or does not contain scheme
                        if (string.IsNullOrEmpty(proxy))
                        {
                            proxy = null;
                        }
                        else if (!proxy.StartsWith("http://") && !proxy.StartsWith("https://"))
                        {
                            proxy = "http://" + proxy;
                        }
                    }
                }

            }
            catch (Exception x)
            {
                mLogger.Debug("Could not find proxy in DeviceGateConfig", x);
            }

            return proxy;
        }

        internal static string ReadTelepresenceConfigForProxy(string fileContent)
        {
            const string proxyAddressKey = "ProxyAddress";
            const string proxyPortKey = "ProxyPort";

            // Splits on each newline character separately, so CRLF text yields empty entries
            // between lines, which match no key.
            var lines = fileContent.Split(Environment.NewLine.ToCharArray());
            // The prefix match is case-sensitive and takes only the first matching line.
            var proxyAddressLine = lines.FirstOrDefault(line => line.StartsWith(proxyAddressKey));
            var proxyPortLine = lines.FirstOrDefault(line => line.StartsWith(proxyPortKey));

            var addressFound = false;
            var portFound = false;

            string address = null, port = null;
            if (proxyAddressLine != null)
            {
                addressFound = TryGetValueAfterSemicolon(proxyAddressKey, proxyAddressLine, out address);
            }
            if (proxyPortLine != null)
            {
                portFound = TryGetValueAfterSemicolon(proxyPortKey, proxyPortLine, out port);
            }

            if (addressFound)
            {
                var proxy = address;
                if (portFound)
                {
                    proxy += string.Format(":{0}", port);
                }

                // check if proxy is empty or does not contain scheme
                if (string.IsNullOrEmpty(proxy))
                {
                    proxy = null;
                }
                else if (!proxy.StartsWith("http://") && !proxy.StartsWith("https://"))
                {
                    proxy = "http://" + proxy;
                }

                return proxy;
            }

            return null;
        }

        private static bool TryGetValueAfterSemicolon(string key, string line, out string value)
        {
            // Only a line with exactly one ';' counts; "ProxyPort;80;x" or a line with no ';'
            // gives false. The value is trimmed.
            var splitted = line.Split(';');

            if (splitted.Length == 2)
            {
                value = splitted[1].Trim();
                return true;
            }

            value = null;
            return false;
        }
    }
}
