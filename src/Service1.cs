/*
 * Runs as a Windows service that polls a public IP lookup over HTTP and writes a changed address
 * into the Alibaba Cloud DNS records of one domain. The constructor loads config.ini from the
 * service's install directory, which it finds through the registry, and writes a template there
 * when reading fails. The timer built from the configured interval calls _MyTimerElapsed on every
 * tick. That handler asks getIP for the current address, compares it with oldIp and, on a change,
 * reads the domain's records and updates those whose type matches the address family. The fields
 * getIp, oldIp and recordId carry state from one tick to the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using Aliyun.Acs.Alidns.Model.V20150109;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Profile;
using FSLib.Network.Http;
using IniParser;
using IniParser.Model;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;

namespace AliyunIpPush
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Must equal the ServiceName the installer registers, because GetWindowsServiceInstallPath
        /// uses it as the registry key that holds the executable path.
        /// </summary>
        private string ServerName = "AliyunIpPush";
        //阿里云配置
        private string regionId = "";

        private string accessKeyId = "";

        private string accessKeySecret = "";

        private string recordId = "";

        //变量设置
        private string url = "https://ip.taobao.com/service/getIpInfo.php?ip=myip";
        private string domain = "";
        private string getIp = "";
        /// <summary>
        /// Last address known to be in the DNS records; a lookup equal to it skips all DNS calls on
        /// that tick.
        /// </summary>
        private string oldIp = "";
        /// <summary>
        /// Polling interval in seconds; stays 1 unless config.ini supplies a number.
        /// </summary>
        private double TimeOut = 1;//轮询时间。
        private Logger log = LogManager.GetCurrentClassLogger();
        private readonly System.Timers.Timer _MyTimer;
        FileIniDataParser IniParser = new FileIniDataParser();
        /// <summary>
        /// GetConfig must run before the timer is created, since the interval is read from TimeOut:
        /// a TimeOut of 60 gives 60 * 1000 = 60000 ms.
        /// </summary>
        public Service1()
        {
            log.Info("服务启动中");
            //init config.ini file
            GetConfig();
            //init server
            InitializeComponent();
            _MyTimer = new System.Timers.Timer(TimeOut * 1000);
            _MyTimer.Elapsed += new ElapsedEventHandler(_MyTimerElapsed);
            log.Info("服务初始化完成");
        }
        protected override void OnStart(string[] args)
        {
            log.Info("服务运行.");
            // The first tick comes one full interval after start, and ticks repeat until OnStop.
            _MyTimer.Start();//开始轮询
        }

        protected override void OnStop()
        {
            log.Info("服务停止.");
            _MyTimer.Stop();
        }

        protected override void OnShutdown()
        {
            log.Info("服务器关闭指令，服务即将停止");
            base.OnShutdown();
        }

        /// <summary>
        /// 根据服务的名称获取其可执行文件（.exe文件）目录路径
        /// </summary>
        /// <param name="ServiceName">服务的名称</param>
        /// <returns>返回该服务的可执行文件（.exe文件）目录路径</returns>
        public static string GetWindowsServiceInstallPath(string ServiceName)
        {
            string regPath = @"SYSTEM\CurrentControlSet\Services\" + ServiceName;
            // ImagePath holds the quoted executable path, e.g. "C:\svc\AliyunIpPush.exe" in
            // quotes, which becomes the directory C:\svc; an unregistered service makes OpenSubKey
            // return null and this line throw, which callers catch.
            FileInfo fileInfo = new FileInfo(Registry.LocalMachine.OpenSubKey(regPath).GetValue("ImagePath").ToString().Replace("\"", string.Empty));
            return fileInfo.Directory.ToString();
        }
        /// <summary>
        /// 初始化配置文件
        /// </summary>
        protected void InitConfig()
        {
            try
            {
                // A config.ini that holds anything is the user's and is never replaced by the template.
                FileInfo file = new FileInfo(GetWindowsServiceInstallPath(ServerName) + "\\\\config.ini");
                if (file.Exists && file.Length > 0)
                {
                    return;
                }
                //实例化INI管理器
                IniData data = new IniData();
                //这条代码是为文件添加一个分区
                data.Sections.AddSection("Aliyun_config");
                //向该分区中添加一个属性（相当于一个KEY）
                data["Aliyun_config"].AddKey("regionId", "请改成你的regionId");
                data["Aliyun_config"].AddKey("accessKeyId", "请改成你的accessKeyId");
                data["Aliyun_config"].AddKey("accessKeySecret", "请改成你的accessKeySecret");
                data["Aliyun_config"].AddKey("domain", "请改成你要udpate的domain");
                data.Sections.AddSection("soft_config");
                // The TimeOut placeholder is not a number, so the next read fails at double.Parse
                // until the user edits it; no url key is written, so the default lookup address
                // applies.
                data["soft_config"].AddKey("TimeOut", "轮询时间，单位S");
                IniParser.WriteFile(file.FullName, data, null);
            }
            catch (Exception e)
            {

                // Any failure here, including an unregistered service, is only logged and the
                // fields keep their defaults.
                log.Error("初始化配置文件出错，请清空config.ini文件，然后重启服务" + e.Message);
            }

        }
        /// <summary>
        /// 获取配置信息
        /// </summary>
        protected void GetConfig()
        {
            try
            {
                // A missing file makes ReadFile throw, which leads to InitConfig in the catch
                // below.
                IniData data = IniParser.ReadFile(GetWindowsServiceInstallPath(ServerName) + "\\\\config.ini");
                SectionData section = data.Sections.GetSectionData("Aliyun_config");
                regionId = section.Keys["regionId"];
                accessKeyId = section.Keys["accessKeyId"];
                accessKeySecret = section.Keys["accessKeySecret"];
                domain = section.Keys["domain"];
                section = data.Sections.GetSectionData("soft_config");
                // double.Parse uses the current culture; "30" yields 30 seconds, while text that
                // is not a number throws and leaves TimeOut at 1.
                TimeOut = double.Parse(section.Keys["TimeOut"]);
                // An absent url key leaves the default lookup address in place.
                url = section.Keys["url"] ?? url;
            }
            catch (Exception e)
            {
                // Keys read before the failing one keep their new values; later ones keep their
                // defaults.
                log.Error("配置文件出错，请检查config.ini文件，然后重启服务" + e.Message);
                // InitConfig writes the template only where config.ini is missing or empty.
                InitConfig();
            }

        }
        /// <summary>
        /// 定时器事件，轮询获取IP
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal void _MyTimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("Ip地址主程序运行中。");
            try
            {
                // getIP returns an empty string on any failure, so a failed lookup ends this tick
                // without touching the records.
                getIp = getIP();
                if (string.IsNullOrEmpty(getIp))
                {
                    log.Info("未获取到IP地址");
                    return;
                }
                // oldIp starts empty, so the first successful lookup always reads the records.
                if (oldIp != getIp)
                {
                    // If this call throws, oldIp stays as it was and the next tick repeats the
                    // whole comparison.
                    List<DescribeDomainRecordsResponse.Record> recordsResponse = GetDomainRecords(domain);
                    // Seeds oldIp with the first record's value, so with no record of the matching
                    // type the next tick compares against that value; an empty list throws here
                    // and the tick is logged as failed.
                    oldIp = recordsResponse[0].Value;
                    log.Info("Ip地址：" + getIp);
                    // Only the address records (A, or AAAA for an IPv6 address) take the new address;
                    // mail, text and alias records keep their values, and one that already holds it
                    // is not sent again.
                    string type = System.Net.IPAddress.Parse(getIp).AddressFamily == AddressFamily.InterNetworkV6 ? "AAAA" : "A";
                    foreach (DescribeDomainRecordsResponse.Record record in recordsResponse)
                    {
                        if (record.Type != type)
                        {
                            continue;
                        }
                        // With several matching records, recordId ends up holding the last one's
                        // id.
                        recordId = record.RecordId;
                        // Comparison is exact string equality, which relies on getIP returning the
                        // address in its normalised text form.
                        if (record.Value != getIp)
                        {
                            record.Value = getIp;
                            //修改原解析记录解析记录
                            UpdateDomainRecords(record); 
                        }
                        // After the loop oldIp equals getIp whenever at least one record matched,
                        // so later ticks with the same address make no DNS calls.
                        oldIp = record.Value;
                    }
                    log.Info("域名：" + domain + ",Ip地址已更新");
                }
                else
                {
                    log.Info("Ip地址无变化");
                }

            }
            catch (Exception ep)
            {
                // The timer keeps running after a failure, so the next tick tries again.
                log.Error("定时任务出错。" + ep.Message);
            }

        }
        /// <summary>
        /// 获取网络IP地址
        /// </summary>
        /// <returns></returns>
        public string getIP()
        {
            string ip = "";
            try
            {
                // Sends a GET to the configured url and takes the response body as a string.
                HttpContext<string> returnStr = new FSLib.Network.Http.HttpClient() { Setting = { EnableUrlTokenIdentitier = false } }.Create<string>(FSLib.Network.Http.HttpMethod.Get, url);
                returnStr.SetRequestContentType("text/plain");
                returnStr.Send();

                if (returnStr.IsValid())
                {
                    // Expects a body shaped like {"data":{"ip":"..."}}; a missing data or ip
                    // member throws and is caught below, giving an empty result.
                    JObject json = JObject.Parse(returnStr.Result);
                    Console.WriteLine(json["data"]["ip"]); //针对淘宝IP地址API
                    string value = json["data"]["ip"].ToString().Trim();
                    System.Net.IPAddress address;
                    // Round-tripping through IPAddress rejects text that is not an address and
                    // normalises the form, e.g. 2001:DB8::1 becomes 2001:db8::1, so equal
                    // addresses compare equal as strings with oldIp.
                    if (System.Net.IPAddress.TryParse(value, out address))
                    {
                        ip = address.ToString();
                    }
                }

            }
            catch (Exception e)
            {
                log.Error("获取IP地址出错。" + e.Message);
            }

            return ip;
        }
        /// <summary>
        /// 获取解析记录列表
        /// </summary>
        private void GetRecordId()
        {
            // Sends the same describe request as GetDomainRecords and does not keep the response.
            DefaultAcsClient client = new DefaultAcsClient(DefaultProfile.GetProfile(regionId, accessKeyId, accessKeySecret));
            DescribeDomainRecordsRequest request = new DescribeDomainRecordsRequest();
            request.DomainName = domain;
            client.GetAcsResponse(request);
        }
        /// <summary>
        /// 获取解析记录列表
        /// </summary>
        /// <param name="domain">要解析的域名</param>
        private List<DescribeDomainRecordsResponse.Record> GetDomainRecords(string domain)
        {
            // A new client is built from the current credentials on every call, and API errors
            // reach the caller as exceptions.
            DefaultAcsClient client = new DefaultAcsClient(DefaultProfile.GetProfile(regionId, accessKeyId, accessKeySecret));
            DescribeDomainRecordsRequest request = new DescribeDomainRecordsRequest();
            request.DomainName = domain;
            return client.GetAcsResponse(request).DomainRecords;
        }
        /// <summary>
        /// 修改解析记录
        /// </summary>
        /// <param name="record">新的DNS解析记录</param>
        private void UpdateDomainRecords(DescribeDomainRecordsResponse.Record record)
        {
            DefaultAcsClient client = new DefaultAcsClient(DefaultProfile.GetProfile(regionId, accessKeyId, accessKeySecret));
            UpdateDomainRecordRequest request = new UpdateDomainRecordRequest();
            // The update carries the record's id, RR, type and the value the caller has already
            // set on the record.
            request.RecordId = record.RecordId;
            request.RR = record.RR;
            request.Type = record.Type;
            request.Value = record.Value;
            client.GetAcsResponse(request);
        }
        /// <summary>
        /// 以新的值修改解析记录
        /// </summary>
        /// <param name="record">新的DNS解析记录</param>
        private void AddDomainRecords(DescribeDomainRecordsResponse.Record record)
        {
            DefaultAcsClient client = new DefaultAcsClient(DefaultProfile.GetProfile(regionId, accessKeyId, accessKeySecret));
            // Builds the same UpdateDomainRecordRequest as UpdateDomainRecords, so it changes the
            // existing record named by RecordId.
            UpdateDomainRecordRequest request = new UpdateDomainRecordRequest();
            request.RecordId = record.RecordId;
            request.RR = record.RR;
            request.Type = record.Type;
            request.Value = record.Value;
            client.GetAcsResponse(request);
        }



    }
}
