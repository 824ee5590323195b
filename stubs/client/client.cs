/**
 * Stand-in for the messaging client API that qpeek is written against, which cannot be had here.
 * It holds only the types and members that qpeek and nSampleApp call, and reads queues from the
 * realm stand-in (stubs/realm) over TCP: it sends a queue name as one line and reads back the
 * number of events (-1 for no such queue), then one line per event:
 * id, store time (ms), tag, attributes, properties and data, tab-separated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace com.lanritro.nirvana.client
{
    public class nBaseClientException : Exception
    {
        public nBaseClientException(String message = null) : base(message)
        {
        }
    }

    public class nChannelNotFoundException : nBaseClientException
    {
    }

    public class nSecurityException : nBaseClientException
    {
    }

    public class nSessionNotConnectedException : nBaseClientException
    {
    }

    public class nUnexpectedResponseException : nBaseClientException
    {
    }

    public class nUnknownRemoteRealmException : nBaseClientException
    {
    }

    public class nRequestTimedOutException : nBaseClientException
    {
    }

    public interface nEventListener
    {
        void go(nConsumeEvent evt);
    }

    public class nSessionAttributes
    {
        internal readonly String[] realms;

        public nSessionAttributes(String[] realmDetails)
        {
            realms = realmDetails;
        }
    }

    public class nSessionFactory
    {
        private static readonly List<nSession> sessions = new List<nSession>();

        public static nSession create(nSessionAttributes attributes)
        {
            nSession session = new nSession(attributes.realms);
            sessions.Add(session);
            return session;
        }

        public static void close(nSession session)
        {
            session.close();
            sessions.Remove(session);
        }

        /** Closes every session that is still open */
        public static void shutdown()
        {
            sessions.ForEach(session => session.close());
            sessions.Clear();
        }
    }

    public class nSession
    {
        private readonly String[] realms;
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private long outputBytes;
        private long inputBytes;

        internal nSession(String[] realmDetails)
        {
            realms = realmDetails;
        }

        /** Connects to the first realm of the list (nsp://host:port) that answers */
        public void init()
        {
            foreach (String realm in realms)
            {
                try
                {
                    Uri uri = new Uri(realm);
                    client = new TcpClient(uri.Host, uri.Port);
                    reader = new StreamReader(client.GetStream());
                    writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                    return;
                }
                catch (Exception)
                {
                    // not a valid RNAME, or no realm answers there: try the next one
                }
            }
            throw new nSessionNotConnectedException();
        }

        /// <summary>
        /// In this stub all of the queue's events are read over the socket here and kept as a fixed
        /// list. Later peeks and details never contact the realm again and do not see events stored
        /// after this call, unlike a live queue.
        /// </summary>
        public nQueue findQueue(nChannelAttributes attributes)
        {
            writer.WriteLine(attributes.name);
            outputBytes += Encoding.UTF8.GetByteCount(attributes.name) + 1;
            int count = int.Parse(receive());
            if (count < 0)
            {
                throw new nChannelNotFoundException();
            }
            List<nConsumeEvent> events = new List<nConsumeEvent>();
            for (int i = 0; i < count; i++)
            {
                events.Add(new nConsumeEvent(receive().Split('\t', 6), false));
            }
            return new nQueue(events);
        }

        public long getOutputByteCount()
        {
            return outputBytes;
        }

        public long getInputByteCount()
        {
            return inputBytes;
        }

        private String receive()
        {
            String line = reader.ReadLine();
            inputBytes += Encoding.UTF8.GetByteCount(line) + 1;
            return line;
        }

        internal void close()
        {
            client?.Close();
        }
    }

    public class nChannelAttributes
    {
        internal String name;

        public void setName(String aName)
        {
            name = aName;
        }
    }

    public class nQueue
    {
        private readonly List<nConsumeEvent> events;
        private int readers;

        internal nQueue(List<nConsumeEvent> queueEvents)
        {
            events = queueEvents;
        }

        public nQueueDetails getDetails()
        {
            return new nQueueDetails(events, readers);
        }

        /// <summary>
        /// The context argument is ignored in this stub. Each reader only increments the count
        /// reported by getDetails and shares the same event list.
        /// </summary>
        public nQueueReader createReader(nQueueReaderContext context)
        {
            readers++;
            return new nQueueReader(events);
        }
    }

    public class nQueueDetails
    {
        private readonly List<nConsumeEvent> events;
        private readonly int readers;

        internal nQueueDetails(List<nConsumeEvent> queueEvents, int noOfReaders)
        {
            events = queueEvents;
            readers = noOfReaders;
        }

        public long getNoOfEvents()
        {
            return events.Count;
        }

        public long getFirstEventTime()
        {
            return long.Parse(events[0].fields[1]);
        }

        public long getLastEventTime()
        {
            return long.Parse(events[^1].fields[1]);
        }

        public long getTotalMemorySize()
        {
            return events.Sum(evt => (long) evt.getEventData().Length);
        }

        public int getNoOfReaders()
        {
            return readers;
        }
    }

    public class nQueueReaderContext
    {
    }

    public class nQueuePeekContext
    {
        internal readonly int batchSize;
        internal readonly String selector;
        internal int position;
        internal List<nConsumeEvent> matching;

        internal nQueuePeekContext(int batch, String aSelector)
        {
            batchSize = batch;
            selector = aSelector;
        }

        public bool hasMore()
        {
            return matching == null || position < matching.Count;
        }
    }

    public class nQueueReader
    {
        private readonly List<nConsumeEvent> events;

        internal nQueueReader(List<nConsumeEvent> queueEvents)
        {
            events = queueEvents;
        }

        public static nQueuePeekContext createContext(int batchSize, String selector)
        {
            return new nQueuePeekContext(batchSize, selector);
        }

        /**
         * Returns the next events from the context's position that match its selector, at most its
         * batch size, or null when none is left; the events stay on the queue
         */
        public nConsumeEvent[] peek(nQueuePeekContext context)
        {
            List<nConsumeEvent> matching = context.matching ??= select(context.selector);
            nConsumeEvent[] batch = matching.Skip(context.position).Take(context.batchSize)
                .Select(evt => new nConsumeEvent(evt.fields, evt == matching[^1])).ToArray();
            context.position += batch.Length;
            return batch.Length > 0 ? batch : null;
        }

        /** Filters the events with a DataTable expression over their properties */
        private List<nConsumeEvent> select(String selector)
        {
            if (String.IsNullOrEmpty(selector))
            {
                return events;
            }
            List<nEventProperties> properties = events.Select(evt => evt.getProperties() ?? new nEventProperties()).ToList();
            DataTable table = new DataTable();
            foreach (String name in properties.SelectMany(props => props.Keys).Distinct())
            {
                bool whole = properties.All(props => !props.TryGetValue(name, out String value) || long.TryParse(value, out _));
                table.Columns.Add(name, whole ? typeof(long) : typeof(String));
            }
            foreach (nEventProperties props in properties)
            {
                DataRow row = table.NewRow();
                foreach (KeyValuePair<String, String> pair in props)
                {
                    row[pair.Key] = pair.Value;
                }
                table.Rows.Add(row);
            }
            try
            {
                HashSet<DataRow> selected = new HashSet<DataRow>(table.Select(selector));
                return events.Where((evt, i) => selected.Contains(table.Rows[i])).ToList();
            }
            catch (DataException e)
            {
                throw new nBaseClientException(e.Message);
            }
        }
    }

    public class nEventAttributes : Dictionary<String, String>
    {
    }

    public class nEventProperties : Dictionary<String, String>
    {
    }

    public class nConsumeEvent
    {
        internal readonly String[] fields;
        private readonly bool endOfChannel;

        internal nConsumeEvent(String[] eventFields, bool last)
        {
            fields = eventFields;
            endOfChannel = last;
        }

        public long getEventID()
        {
            return long.Parse(fields[0]);
        }

        public String getEventTag()
        {
            return fields[2];
        }

        public bool hasAttributes()
        {
            return fields[3].Length > 0;
        }

        public nEventAttributes getAttributes()
        {
            return pairs<nEventAttributes>(fields[3]);
        }

        /** The properties, or null when the event has none */
        public nEventProperties getProperties()
        {
            return fields[4].Length > 0 ? pairs<nEventProperties>(fields[4]) : null;
        }

        public byte[] getEventData()
        {
            return Encoding.UTF8.GetBytes(fields[5]);
        }

        public bool isEndOfChannel()
        {
            return endOfChannel;
        }

        /** Reads name=value pairs separated by ';' */
        private static T pairs<T>(String text) where T : Dictionary<String, String>, new()
        {
            T map = new T();
            foreach (String pair in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                String[] nameValue = pair.Split('=', 2);
                map[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : "";
            }
            return map;
        }
    }
}
