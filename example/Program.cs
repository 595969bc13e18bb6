using System;
using CSharpO365Connector;

namespace O365ConnectorExample
{
    //Does the back end's part: one call with user name, password, operation and log directory
    class Program
    {
        static void Main(string[] args)
        {
            String message = new O365Connector().O365SharpConnector(args[0], args[1], args[2], args[3]);
            Console.WriteLine(message);
            //the connector keeps its runspace pool open, so end the process here
            Environment.Exit(0);
        }
    }
}
