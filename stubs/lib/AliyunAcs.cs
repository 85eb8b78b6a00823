// Stand-in for Aliyun's DNS SDK (Aliyun.Acs.Core and Aliyun.Acs.Alidns), which can't be had here.
// Only the members that src/ calls. The client signs each request as Aliyun's RPC style does and
// sends it over HTTP to https://alidns.aliyuncs.com/, or to the endpoint that ALIDNS_ENDPOINT names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Profile;
using Newtonsoft.Json.Linq;

namespace Aliyun.Acs.Core.Profile
{
    public class DefaultProfile
    {
        public string RegionId, AccessKeyId, AccessKeySecret;

        public static DefaultProfile GetProfile(string regionId, string accessKeyId, string accessKeySecret)
        {
            return new DefaultProfile { RegionId = regionId, AccessKeyId = accessKeyId, AccessKeySecret = accessKeySecret };
        }
    }
}

namespace Aliyun.Acs.Core.Exceptions
{
    /// <summary>
    /// Aliyun's ClientException also exposes ErrorCode and ErrorMessage properties, which this stub
    /// lacks; its message is the only way to read the code.
    /// </summary>
    public class ClientException : Exception
    {
        public ClientException(string errorCode, string errorMessage) : base(errorCode + " : " + errorMessage)
        {
        }
    }
}

namespace Aliyun.Acs.Core
{
    public abstract class AcsResponse
    {
    }

    public abstract class AcsRequest<T> where T : AcsResponse
    {
        public readonly Dictionary<string, string> QueryParameters = new Dictionary<string, string>();

        protected AcsRequest(string action)
        {
            QueryParameters["Action"] = action;
        }

        public virtual T Read(JObject answer)
        {
            return answer.ToObject<T>();
        }
    }

    public class DefaultAcsClient
    {
        private readonly DefaultProfile profile;

        public DefaultAcsClient(DefaultProfile profile)
        {
            this.profile = profile;
        }

        /// <summary>
        /// RPC signature: HMAC-SHA1, keyed with the secret and "&", over
        /// "GET&%2F&" and the percent-encoded query sorted by name.
        /// </summary>
        public static string Sign(IDictionary<string, string> query, string accessKeySecret)
        {
            string canonical = QueryString(query.Where(p => p.Key != "Signature").OrderBy(p => p.Key, StringComparer.Ordinal));
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret + "&")))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET&%2F&" + Uri.EscapeDataString(canonical))));
            }
        }

        private static string QueryString(IEnumerable<KeyValuePair<string, string>> query)
        {
            return string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }

        public T GetAcsResponse<T>(AcsRequest<T> request) where T : AcsResponse
        {
            Dictionary<string, string> query = new Dictionary<string, string>(request.QueryParameters);
            query["Format"] = "JSON";
            query["Version"] = "2015-01-09";
            query["RegionId"] = profile.RegionId;
            query["AccessKeyId"] = profile.AccessKeyId;
            query["SignatureMethod"] = "HMAC-SHA1";
            query["SignatureVersion"] = "1.0";
            query["SignatureNonce"] = Guid.NewGuid().ToString();
            query["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            query["Signature"] = Sign(query, profile.AccessKeySecret);
            string endpoint = Environment.GetEnvironmentVariable("ALIDNS_ENDPOINT") ?? "https://alidns.aliyuncs.com/";
            string url = endpoint + "?" + QueryString(query);

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)WebRequest.Create(url).GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                JObject answer = JObject.Parse(reader.ReadToEnd());
                if ((int)response.StatusCode >= 400)
                {
                    // Every status of 400 or above throws ClientException here, while Aliyun's SDK
                    // throws ServerException for 5xx statuses.
                    throw new ClientException((string)answer["Code"], (string)answer["Message"]);
                }
                return request.Read(answer);
            }
        }
    }
}

namespace Aliyun.Acs.Alidns.Model.V20150109
{
    public class DescribeDomainRecordsResponse : AcsResponse
    {
        /// <summary>
        /// Aliyun's response also carries TotalCount, PageNumber, PageSize and RequestId, which
        /// this stub leaves out.
        /// </summary>
        public List<Record> DomainRecords { get; set; }

        public class Record
        {
            public string RecordId { get; set; }
            public string RR { get; set; }
            public string Type { get; set; }
            public string Value { get; set; }
        }
    }

    public class DescribeDomainRecordsRequest : AcsRequest<DescribeDomainRecordsResponse>
    {
        public DescribeDomainRecordsRequest() : base("DescribeDomainRecords")
        {
        }

        public string DomainName { set { QueryParameters["DomainName"] = value; } }

        // The API wraps the list: {"DomainRecords":{"Record":[...]}}.
        public override DescribeDomainRecordsResponse Read(JObject answer)
        {
            return new DescribeDomainRecordsResponse { DomainRecords = answer["DomainRecords"]["Record"].ToObject<List<DescribeDomainRecordsResponse.Record>>() };
        }
    }

    /// <summary>
    /// Aliyun's response carries RecordId and RequestId; this stub keeps neither.
    /// </summary>
    public class UpdateDomainRecordResponse : AcsResponse
    {
    }

    public class UpdateDomainRecordRequest : AcsRequest<UpdateDomainRecordResponse>
    {
        public UpdateDomainRecordRequest() : base("UpdateDomainRecord")
        {
        }

        public string RecordId { set { QueryParameters["RecordId"] = value; } }
        public string RR { set { QueryParameters["RR"] = value; } }
        public string Type { set { QueryParameters["Type"] = value; } }
        public string Value { set { QueryParameters["Value"] = value; } }
    }
}
