// Stand-in for the monitoring service that the helper talks to over HTTP. It keeps its state in memory,
// loaded from a seed file (computers, monitors, credentials, data exchange entries), and answers the
// requests that the helper's code sends. It is not the product's service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ReqRespDNClient;
using rrCode = ReqRespDNClient.Request.rrCode;

namespace PAService
{
    public class Computer
    {
        public uint Id;
        public string Name = "";
        public uint Group;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public Dictionary<uint, string> Inventory = new Dictionary<uint, string>();
    }

    public class Monitor
    {
        public uint Id;
        public uint Computer;
        public string Title = "";
        public int Type;
        public int Status;
        public string Description = "";
        public Dictionary<string, string> Props = new Dictionary<string, string>();
    }

    public class Credential
    {
        public string Key = "", Type = "", User = "", Domain = "", Password = "";
    }

    // One request as the service saw it: the RID or API name, its payload and the APP_SESSIONID header
    public record Logged(string Name, string Payload, string SessionID);

    public class Service
    {
        public Dictionary<uint, Computer> Computers = new Dictionary<uint, Computer>();
        public Dictionary<uint, Monitor> Monitors = new Dictionary<uint, Monitor>();
        public List<Credential> Credentials = new List<Credential>();
        public Dictionary<string, string> DataExchange = new Dictionary<string, string>();
        public Dictionary<string, uint> StatIDs = new Dictionary<string, uint>();
        public Dictionary<uint, List<double>> StatValues = new Dictionary<uint, List<double>>();
        public Dictionary<uint, Dictionary<string, string>> ScriptData = new Dictionary<uint, Dictionary<string, string>>();
        public List<Logged> Requests = new List<Logged>();

        private HttpListener m_listener;
        private readonly object m_lock = new object();

        public int Port { get; private set; }

        public Service(string seedPath)
        {
            if (seedPath == null)
                return;

            XElement seed = XDocument.Load(seedPath).Root;
            foreach (XElement c in seed.Elements("computer"))
            {
                Computer comp = new Computer { Id = (uint)c.Attribute("id"), Name = (string)c.Attribute("name"), Group = (uint?)c.Attribute("group") ?? 0 };
                foreach (XElement p in c.Elements("prop"))
                    comp.Props[(string)p.Attribute("name")] = (string)p.Attribute("value");
                foreach (XElement inv in c.Elements("inventory"))
                    comp.Inventory[(uint)inv.Attribute("pid")] = (string)inv.Attribute("value");
                Computers[comp.Id] = comp;
            }
            foreach (XElement m in seed.Elements("monitor"))
            {
                Monitor mon = new Monitor { Id = (uint)m.Attribute("id"), Computer = (uint)m.Attribute("computer"), Title = (string)m.Attribute("title"),
                    Type = (int?)m.Attribute("type") ?? 0, Status = (int?)m.Attribute("status") ?? 0 };
                foreach (XElement p in m.Elements("prop"))
                    mon.Props[(string)p.Attribute("name")] = (string)p.Attribute("value");
                Monitors[mon.Id] = mon;
            }
            foreach (XElement cr in seed.Elements("credential"))
                Credentials.Add(new Credential { Key = (string)cr.Attribute("key"), Type = (string)cr.Attribute("type"),
                    User = (string)cr.Attribute("user") ?? "", Domain = (string)cr.Attribute("domain") ?? "", Password = (string)cr.Attribute("password") ?? "" });
            foreach (XElement d in seed.Elements("dex"))
                DataExchange[(string)d.Attribute("id")] = d.Value;
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Listens on 127.0.0.1 at the port given, or at a free one for port 0
        public void Start(int port)
        {
            Port = port == 0 ? FreePort() : port;
            m_listener = new HttpListener();
            m_listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            m_listener.Start();
            new Thread(() =>
            {
                while (m_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = m_listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        private void Answer(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream, Encoding.Unicode).ReadToEnd();
            string api = ctx.Request.QueryString["API"];
            string rid = ctx.Request.QueryString["RID"];
            int status = 200;
            string answer;
            lock (m_lock)
            {
                Logged req = new Logged(api ?? rid, api != null ? ctx.Request.Url.Query : body, ctx.Request.Headers["APP_SESSIONID"]);
                Requests.Add(req);
                Console.WriteLine($"{(api != null ? "API" : "RID")} {req.Name} session={req.SessionID} payload={req.Payload}");

                if (api != null)
                    answer = ExternalAPI(api, ctx.Request.QueryString, ref status);
                else
                {
                    string data = "";
                    rrCode rc;
                    try
                    {
                        rc = SimpleRequest(Convert.ToUInt32("0" + rid), body, ref data);
                    }
                    catch (Exception ex)
                    {
                        // a payload without the parts that the request needs
                        rc = rrCode.E_BAD_OR_MISSING_PARAMS;
                        data = ex.Message;
                    }
                    answer = $"RC:{(uint)rc}\n{data}";
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // the text between <name> and the last </name> of a payload, or null
        private static string Tag(string payload, string name)
        {
            int start = payload.IndexOf($"<{name}>");
            int end = payload.LastIndexOf($"</{name}>");
            if (start == -1 || end < start)
                return null;
            start += name.Length + 2;
            return payload.Substring(start, end - start);
        }

        private static uint Id(string payload, string name)
        {
            return Convert.ToUInt32("0" + Tag(payload, name));
        }

        private rrCode SimpleRequest(uint rid, string p, ref string data)
        {
            switch (rid)
            {
                case 1: // RUN_MONITOR
                    return Monitors.ContainsKey(Id(p, "MonitorID")) ? rrCode.S_SUCCESS : rrCode.E_BAD_OR_MISSING_PARAMS;

                case 6: // PING_HOST
                case 32: // SECURE_PING_HOST
                case 252: // SEND_EMAIL
                case 350: // TO_LOG
                    return rrCode.S_SUCCESS;

                case 34: // DATA_EXCHANGE_PUT
                    DataExchange[Tag(p, "DEXID")] = Tag(p, "DATA") ?? "";
                    return rrCode.S_SUCCESS;

                case 35: // DATA_EXCHANGE_GET
                    return Found(DataExchange.TryGetValue(Tag(p, "DEXID") ?? "", out data));

                case 202: // GET_MONITOR_STATUS
                {
                    XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
                    arch.SetXML(p);
                    string compName = "", title = "";
                    int type = 0;
                    arch.ReadFromArchive("OC", ref compName, "");
                    arch.ReadFromArchive("MT", ref title, "");
                    arch.ReadFromArchive("MTy", ref type, 0);
                    Monitor mon = Monitors.Values.FirstOrDefault(m => m.Title == title && m.Type == type
                        && Computers.TryGetValue(m.Computer, out Computer c) && c.Name == compName);
                    if (mon == null)
                        return rrCode.E_BAD_OR_MISSING_PARAMS;
                    data = $"<STAT>{mon.Status}</STAT>";
                    return rrCode.S_SUCCESS;
                }

                case 248: // PS_GETSTATID
                {
                    string key = $"{Id(p, "MONID")}/{Tag(p, "STATNAME")}/{Tag(p, "UNIT")}";
                    if (!StatIDs.ContainsKey(key))
                        StatIDs[key] = (uint)StatIDs.Count + 1;
                    data = StatIDs[key].ToString();
                    return rrCode.S_SUCCESS;
                }

                case 249: // PS_RECORDSTAT
                {
                    uint statID = Id(p, "STATID");
                    if (!StatIDs.ContainsValue(statID))
                        return rrCode.E_BAD_OR_MISSING_PARAMS;
                    if (!StatValues.ContainsKey(statID))
                        StatValues[statID] = new List<double>();
                    StatValues[statID].Add(double.Parse(Tag(p, "VAL"), System.Globalization.CultureInfo.InvariantCulture));
                    return rrCode.S_SUCCESS;
                }

                case 250: // PS_GETSCRIPTDATA
                case 251: // PS_STORESCRIPTDATA
                {
                    uint monID = Id(p, "MONID");
                    if (!ScriptData.ContainsKey(monID))
                        ScriptData[monID] = new Dictionary<string, string>();
                    if (rid == 251)
                        ScriptData[monID][Tag(p, "NAME")] = Tag(p, "VAL");
                    else
                        ScriptData[monID].TryGetValue(Tag(p, "NAME"), out data);
                    return rrCode.S_SUCCESS;
                }

                case 278: // GET_CUSTOM_PROP
                {
                    Dictionary<string, string> props = Props(Tag(p, "OT"), Id(p, "OID"));
                    if (props == null)
                        return rrCode.E_BAD_OR_MISSING_PARAMS;
                    props.TryGetValue(Tag(p, "NAME"), out data);
                    return rrCode.S_SUCCESS;
                }

                case 325: // SET_CUSTOM_PROP
                {
                    Dictionary<string, string> props = Props(Tag(p, "TYPE"), Id(p, "ID"));
                    if (props == null)
                        return rrCode.E_BAD_OR_MISSING_PARAMS;
                    props[Tag(p, "NAME")] = Tag(p, "VAL");
                    return rrCode.S_SUCCESS;
                }

                case 318: // SIMPLE_GET_PROP_FOR_SERVER
                    return Found(Computers.TryGetValue(Id(p, "CID"), out Computer comp) && comp.Inventory.TryGetValue(Id(p, "PID"), out data));

                case 412: // SET_MONITOR_STATUS
                {
                    if (!Monitors.TryGetValue(Id(p, "MID"), out Monitor mon))
                        return rrCode.E_BAD_OR_MISSING_PARAMS;
                    mon.Status = Convert.ToInt32("0" + Tag(p, "STAT"));
                    mon.Description = Tag(p, "DESC") ?? "";
                    return rrCode.S_SUCCESS;
                }

                case 534: // GET_CREDENTIALS_FOR_SCRIPT
                case 570: // GET_CREDENTIALS_OBJ_FOR_SCRIPT
                {
                    Credential cred = Credentials.FirstOrDefault(c => c.Key == Tag(p, "KEY")
                        && string.Equals(c.Type, Tag(p, "CTYPE"), StringComparison.OrdinalIgnoreCase));
                    if (cred == null)
                        return rrCode.E_BAD_OR_MISSING_PARAMS;
                    XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamWRITE);
                    arch.WriteToArchive("U", cred.User);
                    arch.WriteToArchive("D", cred.Domain);
                    arch.WriteToArchive("P", cred.Password);
                    data = arch.GetXML();
                    return rrCode.S_SUCCESS;
                }

                default:
                    return rrCode.E_UNKNOWN_REQUESTID;
            }
        }

        private static rrCode Found(bool bFound)
        {
            return bFound ? rrCode.S_SUCCESS : rrCode.E_BAD_OR_MISSING_PARAMS;
        }

        // custom properties of a computer (C) or a monitor (1)
        private Dictionary<string, string> Props(string objectType, uint id)
        {
            if (objectType == "C")
                return Computers.TryGetValue(id, out Computer comp) ? comp.Props : null;
            if (objectType == "1")
                return Monitors.TryGetValue(id, out Monitor mon) ? mon.Props : null;
            return null;
        }

        private string ExternalAPI(string api, System.Collections.Specialized.NameValueCollection query, ref int status)
        {
            switch (api)
            {
                case "GET_SERVER_LIST":
                {
                    // group 0 is the root: with ALL=1 it holds every computer
                    uint group = Convert.ToUInt32("0" + query["GID"]);
                    bool bAll = group == 0 && query["ALL"] == "1";
                    XElement list = new XElement("servers", Computers.Values.Where(c => bAll || c.Group == group).Select(c =>
                        new XElement("server", new XAttribute("id", c.Id), new XAttribute("name", c.Name), new XAttribute("group", c.Group))));
                    return list.ToString();
                }

                case "GET_MONITOR_INFO":
                {
                    uint compID = Convert.ToUInt32("0" + query["CID"]);
                    if (!Computers.ContainsKey(compID))
                    {
                        status = 404;
                        return $"Unknown computer {compID}";
                    }
                    XElement list = new XElement("monitors", Monitors.Values.Where(m => m.Computer == compID).Select(m =>
                        new XElement("monitor", new XAttribute("id", m.Id), new XAttribute("title", m.Title),
                            new XAttribute("type", m.Type), new XAttribute("status", m.Status))));
                    return list.ToString();
                }

                case "ACK_ALERT":
                    return "OK";

                default:
                    status = 400;
                    return $"Unknown API {api}";
            }
        }
    }
}
