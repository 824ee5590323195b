/*
 * Connects to a realm, looks up one named queue, prints its event count, age, storage size and
 * reader count, then peeks its events in batches and hands each one to go. Main creates the single
 * instance kept in mySelf and calls processArgs, which reads the command line and calls doit. doit
 * loops on peek while the peek context reports more, then closes the session and shuts down the
 * factory. go keeps a running count, byte total and last event id across calls, and prints
 * throughput every reportCount events when the log level is at least 1.
 */
using System;
using System.IO;
using System.Text;

using com.lanritro.nirvana.client;

namespace com.lanritro.nirvana.apps
{
    /**
     * Peek channel example which connect to a Nirvana REALM (NSP) queue
     * and show the events stored on a the queue but does not remove
     * the events from the queue
     */
    class qpeek : nSampleApp, nEventListener
    {
        /// <summary>
        /// Filter for the peek context, taken from the fourth argument; it stays null when that
        /// argument is absent.
        /// </summary>
        private static string selector = null;
        /// <summary>
        /// Becomes one past an event id that differs from it, or is incremented when the id
        /// matches; for example, ids 10 then 11 give 11 then 12.
        /// </summary>
        private long lastEID = 0;
        private DateTime startTime;
        private long byteCount;
        private int logLevel;
        /// <summary>
        /// A value of -1 means no event has been seen yet, so the first call to go starts the
        /// timer.
        /// </summary>
        private int count = -1;
        private int reportCount = 1000;
        /// <summary>
        /// Set by Main before processArgs runs, so processArgs and doit both act on the same
        /// instance.
        /// </summary>
        private static qpeek mySelf;
        private static UTF8Encoding encoding = new UTF8Encoding();
     
        /**
         * Peek from queue. Loop to report performance until the QPeekContext signals that there are no more events on
         * the queue
         */
        private void doit(String[] realmDetails, String aqueueName, String selector,
            int loglvl, int repCount)
        {
            logLevel = loglvl;
            reportCount = repCount;

            // Called outside the try, so a failure while building the session is not handled by
            // the catch blocks below.
            mySelf.constructSession(realmDetails);
            try
            {
                nChannelAttributes attr = new nChannelAttributes();
                attr.setName(aqueueName);
                nQueue queue = mySession.findQueue(attr);

                nQueueDetails details = queue.getDetails();

                Console.WriteLine("Current queue size = " + details.getNoOfEvents());
                // Age is the last event time minus the first, in whatever units the details object
                // returns.
                Console.WriteLine("Current queue age  = " + (details.getLastEventTime()-details.getFirstEventTime()));
                Console.WriteLine("Current storage size = " + details.getTotalMemorySize());
                Console.WriteLine("Current readers    = " + details.getNoOfReaders());

                nQueueReader reader = queue.createReader(new nQueueReaderContext());
                // The same context is passed to every later peek, and its hasMore result decides
                // when the loop ends.
                nQueuePeekContext ctxp = nQueueReader.createContext(
                    5, selector);
                // Only a null first batch prints the no-events message; null batches inside the
                // loop are skipped while the loop goes on.
                nConsumeEvent[] vals = reader.peek(ctxp);
                if (vals != null) {
                    for (int i = 0; i < vals.Length; i++) {
                        go(vals[i]);
                    }

                    while( ctxp.hasMore() ) {
                        vals = reader.peek(ctxp);
                        if (vals != null) {
                            for (int i = 0; i < vals.Length; i++) {
                                go(vals[i]);
                            }
                        }
                    }
                } else {
                    Console.WriteLine("No events received...");
                }
            }
            catch (nChannelNotFoundException)
            {
                Console.WriteLine("The queue specified could not be found.");
                Console.WriteLine("Please ensure that the queue exists in the REALM you connect to.");
                Environment.Exit(1);
            }
            catch (nSecurityException)
            {
                Console.WriteLine("Unsufficient permissions for the requested operation.");
                Console.WriteLine("Please check the ACL settings on the server.");
                Environment.Exit(1);
            }
            catch (nSessionNotConnectedException)
            {
                Console.WriteLine("The session object used is not physically connected to the Nirvana realm.");
                Console.WriteLine("Please ensure the realm is up and check your RNAME value.");
                Environment.Exit(1);
            }
            catch (nUnexpectedResponseException)
            {
                Console.WriteLine("The Nirvana REALM has returned an unexpected response.");
                Console.WriteLine("Please ensure the Nirvana REALM and client API used are compatible.");
                Environment.Exit(1);
            }
            catch (nUnknownRemoteRealmException)
            {
                Console.WriteLine("The queue specified resided in a remote realm which could not be found.");
                Console.WriteLine("Please ensure the queue name specified is correct.");
                Environment.Exit(1);
            }
            catch (nRequestTimedOutException)
            {
                Console.WriteLine("The requested operation has timed out waiting for a response from the REALM.");
                Console.WriteLine("If this is a very busy REALM ask your administrator to increase the client timeout values.");
                Environment.Exit(1);
            }
            catch (nBaseClientException)
            {
                Console.WriteLine("An error occured while creating the Channel Attributes object.");
                Environment.Exit(1);
            }
            catch (IOException e)
            {
                // Unlike the other handlers this one does not exit, so execution falls through to
                // the session close below.
                Console.WriteLine(e.StackTrace);
            }

            // Close failures are swallowed so that the factory shutdown still runs.
            try
            {
                nSessionFactory.close(mySession);
            }
            catch (Exception)
            {
            }
            nSessionFactory.shutdown();
        }

        protected override void processArgs(String[] args)
        {
            // With fewer than the two required arguments, usage is printed and the process exits
            // with code 2.
            if (args.Length < 2)
            {
                Usage();
                Environment.Exit(2);
            }
            String acName = args[1];
            int loglvl = 1;
            // Reset to the default here so that only a fifth argument overrides it.
            reportCount = 1000;
            if (args.Length > 2)
            {
                // Convert.ToInt32 throws on non-numeric text, and nothing here catches it.
                loglvl = Convert.ToInt32(args[2]);
            }
            if (args.Length > 3)
            {
                selector = args[3];
            }
            if (args.Length > 4)
            {
                reportCount = Convert.ToInt32(args[4]);
            }

            String realm = args[0];

            // mySelf is the same object as this, because Main calls processArgs on mySelf.
            mySelf.doit(parseRealmProperties(realm), acName, selector, loglvl, reportCount);
        }

        public static void Main(String[] args)
        {
            mySelf = new qpeek();
            mySelf.processArgs(args);
        }

        public void go(nConsumeEvent evt)
        {
            if (count == -1)
            {
                startTime = DateTime.Now;
                count = 0;
            }
            count++;

            // With reportCount 1000, count runs 1 through 1000, reports, and resets to 0. A
            // reportCount of 0 or less is never matched, because count is at least 1 at this
            // point.
            if (count == reportCount)
            {
                count = 0;
                DateTime endTime = DateTime.Now;

                if (logLevel >= 1)
                {
                    // Equal timestamps mean the window took no measurable time, so a message is
                    // printed instead of dividing.
                    if (!endTime.Equals(startTime))
                    {
                        TimeSpan span = endTime - startTime;
                        // Elapsed time is clamped to at least 1 ms before dividing; for example,
                        // 1000 events and 50000 bytes in 250 ms give 4000 Evt/Sec and 200000
                        // Bytes/sec.
                        long millis = Math.Max(1L, (long)span.TotalMilliseconds);
                        Console.WriteLine("Received " + reportCount + " in " + millis +
                            " Evt/Sec = " + ((reportCount * 1000L) / millis) +
                            " Bytes/sec=" + ((byteCount * 1000) / millis));
                        Console.WriteLine("Bandwidth data : Bytes Tx [" + mySession.getOutputByteCount() + "] Bytes Rx [" + mySession.getInputByteCount() + "]");
                    }
                    else
                    {
                        Console.WriteLine("Received " + reportCount+" faster than the system millisecond counter");
                    }
                }
                // The next window starts where this one ended. The triggering event's bytes are
                // added after the reset, so they count toward the next window.
                startTime = endTime;
                byteCount = 0;
            }
            if (evt.getEventID() != lastEID)
            {
                lastEID = evt.getEventID() + 1;
            }
            else
            {
                lastEID++;
            }
            // Events with null data add nothing to the byte total.
            byte[] data = evt.getEventData();

            if (data != null)
            {
                byteCount += data.Length;
            }

            // Level 2 adds event ids and end-of-channel notices; level 3 also prints the tag, the
            // data decoded as UTF-8, the attributes and the properties.
            if (logLevel >= 2)
            {
                Console.WriteLine("Event id : " + evt.getEventID());

                if (evt.isEndOfChannel())
                {
                    Console.WriteLine("End of channel reached");
                }

                if (logLevel >= 3)
                {
                    Console.WriteLine("Event tag : " + evt.getEventTag());
                    // Null data is printed as an empty string.
                    Console.WriteLine("Event data : " + (data != null ? encoding.GetString(data) : ""));
                    if (evt.hasAttributes())
                    {
                        displayEventAttributes(evt.getAttributes());
                    }

                    nEventProperties eventProp = evt.getProperties();

                    if (eventProp != null)
                    {
                        displayEventProperties(eventProp);
                    }
                }
            }
        }

        /**
         * Prints out help for using this class
        */
        static void Usage()
        {
            // Called by processArgs just before it exits when too few arguments are given.
            Console.WriteLine("qpeek <rname> <queue name> [debug] [selecter] [count] \n");
            Console.WriteLine("<Required Arguments> \n");
            Console.WriteLine("<rname> - the rname of the server to connect to");
            Console.WriteLine("<queue name> - Queue name on which to peek");
            Console.WriteLine("\n[Optional Arguments] \n");
            Console.WriteLine("[debug] - The level of output from each event, 0 - none, 1 - summary, 2 - EIDs, 3 - All");
            Console.WriteLine("[selector] - The event filter string to use");
            Console.WriteLine("[count] - The number of events to wait before printing out summary information");
        }
    }
}
