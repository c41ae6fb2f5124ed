/*
 * Prompts on the console for a code and posts it as JSON, together with this machine's MAC and
 * IPv4 address, to the URL in the RegisterUrl app setting. It saves the id returned by the server
 * to Agent.txt and then hands off to Service.TryInstallAndStart. Any exception along the way, such
 * as an empty code, a missing IPv4 address or a failed request, is printed and skips every later
 * step. This means the service step runs only after the id has been written. Either way, the
 * console waits for a key press before exiting.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace RegisterService
{
    public class Program
    {
        private static string _agent_id;

        private static void Main(string[] args)
        {
            try
            {
                // The agent file goes to the working directory, the same folder the service
                // installer reads GartaLor.exe from.
                var execPath = Environment.CurrentDirectory;
                Console.Write("Введите код: ");
                var code = Console.ReadLine();
                if (string.IsNullOrEmpty(code))
                {
                    // A null or empty code stops here, before any network call, so nothing is
                    // registered or installed.
                    throw new Exception("empty code");
                }
                Uri address = new Uri(ConfigurationManager.AppSettings["RegisterUrl"]);

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(address);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // The timeout is in milliseconds, so the request gets 20 seconds.
                httpWebRequest.Timeout = 20000;
                string value = JsonConvert.SerializeObject(new
                {
                    mac = GetMACAddress(),
                    ip = GetLocalIPAddress(),
                    name = code
                });

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);

                using (Stream requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    // The response body must be a JSON object whose "id" field is read into the
                    // AgentId class below.
                    _agent_id = JsonConvert.DeserializeObject<AgentId>(result).Id;
                }
                // WriteAllText replaces the contents of any Agent.txt already in that folder.
                File.WriteAllText(execPath + "\\Agent.txt", _agent_id);
                Service.TryInstallAndStart();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            Console.ReadKey();
        }

        public class AgentId
        {
            [JsonProperty("id")]
            public string Id { get; set; }
        }

        public static string GetMACAddress()
        {
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Takes the first interface that is up and is not the loopback, in enumeration
                // order; a virtual adapter listed first is still taken.
                if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    return AddressBytesToString(nic.GetPhysicalAddress().GetAddressBytes());
                }
            }
            // When no interface qualifies, the registration still goes ahead with an empty mac
            // value.
            return string.Empty;
        }

        private static string AddressBytesToString(byte[] addressBytes)
        {
            // Each byte becomes two uppercase hex digits joined by colons, so the bytes 0x00, 0x1A
            // and 0xFF give "00:1A:FF".
            return string.Join(":", addressBytes.Select(b => b.ToString("X2")).ToArray());
        }

        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                // Only the first IPv4 entry in the DNS host list is returned, and IPv6 entries are
                // skipped.
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            // Main catches this and aborts the whole registration.
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
