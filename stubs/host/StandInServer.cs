// Stand-in server on 127.0.0.1 for the public-IP lookup and Aliyun's DNS API, which can't be reached
// here. A request without Action is the IP lookup; one with Action is a signed DNS API call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Aliyun.Acs.Alidns.Model.V20150109;
using Aliyun.Acs.Core;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string accessKeyId;
        private readonly string accessKeySecret;

        /// <summary>
        /// Each domain's records, loaded from lines of "domain RecordId RR Type Value".
        /// </summary>
        public readonly Dictionary<string, List<DescribeDomainRecordsResponse.Record>> Domains = new Dictionary<string, List<DescribeDomainRecordsResponse.Record>>();

        public StandInServer(string recordsFile, string accessKeyId, string accessKeySecret)
        {
            this.accessKeyId = accessKeyId;
            this.accessKeySecret = accessKeySecret;
            foreach (string[] f in File.ReadAllLines(recordsFile).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 5))
            {
                if (!Domains.ContainsKey(f[0]))
                {
                    Domains[f[0]] = new List<DescribeDomainRecordsResponse.Record>();
                }
                Domains[f[0]].Add(new DescribeDomainRecordsResponse.Record { RecordId = f[1], RR = f[2], Type = f[3], Value = f[4] });
            }
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                JObject answer = context.Request.QueryString["Action"] == null
                    ? new JObject { ["code"] = 0, ["data"] = new JObject { ["ip"] = context.Request.RemoteEndPoint.Address.ToString() } }
                    : Api(context.Request.QueryString);
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.StatusCode = answer["Code"] == null ? 200 : 400;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private JObject Api(NameValueCollection q)
        {
            if (q["AccessKeyId"] != accessKeyId)
            {
                return Error("InvalidAccessKeyId.NotFound", "Specified access key is not found.");
            }
            if (q["Signature"] != DefaultAcsClient.Sign(q.AllKeys.ToDictionary(k => k, k => q[k]), accessKeySecret))
            {
                return Error("SignatureDoesNotMatch", "Specified signature is not matched with our calculation.");
            }
            switch (q["Action"])
            {
                case "DescribeDomainRecords":
                    List<DescribeDomainRecordsResponse.Record> records;
                    Domains.TryGetValue(q["DomainName"] ?? "", out records);
                    // Every record of the domain comes back in one answer, while Aliyun pages the
                    // result, 20 records by default.
                    return new JObject { ["DomainRecords"] = new JObject { ["Record"] = JArray.FromObject(records ?? new List<DescribeDomainRecordsResponse.Record>()) } };
                case "UpdateDomainRecord":
                    DescribeDomainRecordsResponse.Record record = Domains.Values.SelectMany(r => r).FirstOrDefault(r => r.RecordId == q["RecordId"]);
                    if (record == null)
                    {
                        return Error("InvalidRecordId.NotFound", "The DNS record does not exist.");
                    }
                    Console.WriteLine("UpdateDomainRecord " + record.RecordId + " " + record.RR + " " + record.Type + ": " + record.Value + " -> " + q["Value"]);
                    record.RR = q["RR"];
                    record.Type = q["Type"];
                    record.Value = q["Value"];
                    return new JObject { ["RecordId"] = record.RecordId };
                default:
                    return Error("InvalidAction.NotFound", "Specified api is not found.");
            }
        }

        private static JObject Error(string code, string message)
        {
            // Aliyun's error bodies also carry RequestId, HostId and Recommend; only Code and
            // Message are sent here.
            return new JObject { ["Code"] = code, ["Message"] = message };
        }
    }
}
