// Stand-in for System.Data.Sql.SqlDataSourceEnumerator, which Mono does not implement on Linux.
// As on Windows, it asks the SQL Server Browsers that answer: it sends the SQL Server Resolution
// Protocol's broadcast request (CLNT_BCAST_EX, 0x02) to UDP port 1434 of the broadcast address,
// or of POS_SQL_BROWSER (host:port) when that is set, and lists the instances in the answers.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.Data.Sql
{
    public sealed class SqlDataSourceEnumerator
    {
        public static SqlDataSourceEnumerator Instance { get; } = new SqlDataSourceEnumerator();

        public DataTable GetDataSources()
        {
            var tbl = new DataTable();
            foreach (string column in new[] { "ServerName", "InstanceName", "IsClustered", "Version" }) tbl.Columns.Add(column);
            // This override is the stub's own. The library class has no such setting and always
            // broadcasts.
            string browser = Environment.GetEnvironmentVariable("POS_SQL_BROWSER") ?? "255.255.255.255:1434";
            int colon = browser.LastIndexOf(':');
            using (var udp = new UdpClient { EnableBroadcast = true })
            {
                udp.Send(new byte[] { 0x02 }, 1, browser.Substring(0, colon), int.Parse(browser.Substring(colon + 1)));
                DateTime end = DateTime.Now.AddSeconds(1);
                try
                {
                    while (true)
                    {
                        udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                        IPEndPoint from = null;
                        byte[] answer = udp.Receive(ref from);
                        if (answer[0] != 0x05) continue; // SVR_RESP: 0x05, a 2-byte length, the records
                        string text = Encoding.ASCII.GetString(answer, 3, answer.Length - 3);
                        foreach (string record in text.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] parts = record.Split(';');
                            var values = new Dictionary<string, string>();
                            for (int i = 0; i + 1 < parts.Length; i += 2) values[parts[i]] = parts[i + 1];
                            string instance = values["InstanceName"] == "MSSQLSERVER" ? "" : values["InstanceName"];
                            tbl.Rows.Add(values["ServerName"], instance, values["IsClustered"], values["Version"]);
                        }
                    }
                }
                catch (SocketException) { } // the wait is over
            }
            return tbl;
        }
    }
}
