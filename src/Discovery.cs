/*
 * Sends one mDNS PTR query for _http._tcp.local and gathers every answer and additional record
 * that arrives in the next three seconds. Only after the service has stopped does it match each
 * distinct PTR instance to its TXT, SRV and A records. Instances whose TXT strings lack the
 * manufacturer pair are skipped, each other instance is printed with its address, port and path,
 * and one message reports when none matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace slacmdr
{
    /// <summary>
    /// Finds Devialet IP Control hosts over mDNS. They answer under _http._tcp with the TXT pairs
    /// manufacturer=Devialet, ipControlVersion=1 and path=/ipcontrol/v1.
    /// </summary>
    public class Discovery
    {
        public static async Task DoDiscovery()
        {
            var records = new List<ResourceRecord>();
            using (var mdns = new MulticastService())
            {
                mdns.AnswerReceived += (s, e) =>
                {
                    // The handler can run on the receive thread while DoDiscovery waits, so each
                    // append is locked.
                    lock (records)
                    {
                        records.AddRange(e.Message.Answers);
                        records.AddRange(e.Message.AdditionalRecords);
                    }
                };
                mdns.Start();
                mdns.SendQuery("_http._tcp.local", type: DnsType.PTR);
                // Replies count only within this fixed window; a host that answers later is
                // missed.
                await Task.Delay(TimeSpan.FromSeconds(3));
                mdns.Stop();
            }

            int found = 0;
            lock (records)
            {
                var instances = records.OfType<PTRRecord>().Where(p => p.Name == "_http._tcp.local").Select(p => p.DomainName).Distinct();
                foreach (var instance in instances)
                {
                    var txt = records.OfType<TXTRecord>().Where(t => t.Name == instance).SelectMany(t => t.Strings).ToList();
                    if (!txt.Contains("manufacturer=Devialet"))
                    {
                        continue;
                    }
                    var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                    // The A record is found through the SRV target host, so with no SRV or no
                    // matching A record the address prints empty.
                    var address = records.OfType<ARecord>().FirstOrDefault(a => srv != null && a.Name == srv.Target)?.Address;
                    // Substring(5) drops "path=", so path=/ipcontrol/v1 gives /ipcontrol/v1.
                    var path = txt.FirstOrDefault(t => t.StartsWith("path="))?.Substring(5);
                    ConsoleHelper.WriteLineSuccess($"sla>=> {instance.Labels[0]} at {address} port {srv?.Port} path {path}");
                    found++;
                }
            }
            if (found == 0)
            {
                ConsoleHelper.WriteLine("sla>=> No Devialet IP Control host found");
            }
        }
    }
}
