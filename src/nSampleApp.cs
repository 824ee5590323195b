using System;
using System.Collections.Generic;

using com.lanritro.nirvana.client;

namespace com.lanritro.nirvana.apps
{
    /**
     * Base class of the sample applications: it reads the RNAME, opens the session to the realm
     * and prints the attributes and properties of an event
     */
    abstract class nSampleApp
    {
        protected nSession mySession;

        protected abstract void processArgs(String[] args);

        /**
         * An RNAME may name several realms separated by commas; the session tries them in turn
         */
        protected String[] parseRealmProperties(String realm)
        {
            return realm.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /**
         * Creates the session and connects it to the first realm that answers; exits with 1 when
         * that fails
         */
        protected void constructSession(String[] realmDetails)
        {
            try
            {
                mySession = nSessionFactory.create(new nSessionAttributes(realmDetails));
                mySession.init();
            }
            catch (nBaseClientException)
            {
                Console.WriteLine("Could not connect to the realm at " + String.Join(",", realmDetails) + ".");
                Console.WriteLine("Please ensure the realm is up and check your RNAME value.");
                Environment.Exit(1);
            }
        }

        protected void displayEventAttributes(nEventAttributes attributes)
        {
            display("Attribute", attributes);
        }

        protected void displayEventProperties(nEventProperties properties)
        {
            display("Property", properties);
        }

        /** Prints each name and value, one a line */
        private void display(String kind, IDictionary<String, String> pairs)
        {
            foreach (var pair in pairs)
            {
                Console.WriteLine(kind + " " + pair.Key + " = " + pair.Value);
            }
        }
    }
}
