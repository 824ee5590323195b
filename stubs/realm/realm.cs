/**
 * Stand-in for the realm server that qpeek connects to: usage realm <port> <events file>.
 * It loads the events file (one event a line: queue name, tag, attributes, properties, data,
 * tab-separated), listens on 127.0.0.1 and answers each queue name that a client sends as a line
 * with the number of the queue's events (-1 when there is no such queue) and then one line per
 * event: its id (its place in the queue), its store time (ms) and its fields from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace com.lanritro.nirvana.realm
{
    class realm
    {
        static void Main(String[] args)
        {
            Dictionary<String, List<String>> queues = new Dictionary<String, List<String>>();
            foreach (String line in File.ReadLines(args[1]))
            {
                String[] fields = line.Split('\t', 2);
                if (fields.Length < 2)
                {
                    continue;
                }
                if (!queues.TryGetValue(fields[0], out List<String> events))
                {
                    queues[fields[0]] = events = new List<String>();
                }
                events.Add(events.Count + "\t" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "\t" + fields[1]);
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("realm listening on 127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => serve(client, queues));
            }
        }

        private static void serve(TcpClient client, Dictionary<String, List<String>> queues)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\n" };
                String name;
                while ((name = reader.ReadLine()) != null)
                {
                    if (queues.TryGetValue(name, out List<String> events))
                    {
                        writer.WriteLine(events.Count);
                        events.ForEach(writer.WriteLine);
                    }
                    else
                    {
                        writer.WriteLine(-1);
                    }
                    writer.Flush();
                }
            }
        }
    }
}
