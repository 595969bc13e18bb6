using System;
using System.IO;

namespace CSharpO365Connector
{
    public class O365Connector
    {
        // One per thread, so calls for two tenants at the same time each keep their own connection
        [ThreadStatic]
        private static O365ConnectorUtil connection;
        //directory of the file which input to the process
        public static string logDirectory;
        public String O365SharpConnector(String userName, String password, String operation, String prodDirectory)
        {
            String message = "";
            // The log helper builds its file path from this static field.
            logDirectory = prodDirectory;
            O365ConnectorUtil.log("O365 operation started at " + DateTime.Now);
            // Building the helper signs in to the service before the operation name is checked, so
            // every call pays for a connection. An operation name that matches no branch returns
            // an empty string.
            connection = new O365ConnectorUtil(userName, password, true);
            //O365 testconnection
            O365ConnectorUtil.log("Operation111 :---> " + operation);
            if ("TestConnection".Equals(operation))
            {
                message = connection.getConnectionMessage();
            }
            else if ("SaveO365Account".Equals(operation))
            {
                message = connection.getO365AccountDetails();
            }
            //O365 get users
            else if ("GetO365UserDetails".Equals(operation))
            {
                //without filter ,  1 ->without filter 
                message = connection.getO365Users(1);
            }
            //O365 get domains
            else if ("GetO365DomainDetails".Equals(operation))
            {
                message = connection.getAccountDomains();
            }
            //O365 get SKUs
            else if ("GetO365SkuDetails".Equals(operation))
            {
                message = connection.getAccountSkuDetails();
            }
            else if ("O365FullDiscovery".Equals(operation))
            {
                // The three scans run one after another on the same connection, and the order only
                // affects the log. A failure in one scan does not stop the others.
                O365ConnectorUtil.log("####:: O365FullDiscovery Start ::####");
                O365ConnectorUtil.log("***Domain scan started***");
                String domains = connection.getAccountDomains();
                O365ConnectorUtil.log("***Domain scan completed***");
                O365ConnectorUtil.log("***SKU scan started***");
                String skus = connection.getAccountSkuDetails();
                O365ConnectorUtil.log("***SKU scan completed***");
                O365ConnectorUtil.log("***User scan started***");
                String users = connection.getO365Users(1);
                O365ConnectorUtil.log("***User scan completed***");
                O365ConnectorUtil.log("***Started binding the details***");
                // A scan result that is not a JSON array is error text, such as
                // ae.o365.error_no_domains_found, and is inserted as a JSON string.
                String fullscanJsonString = "{\"Domain\" : " + O365ConnectorUtil.toJsonValue(domains) + ", " + "\"Subscription\" : " + O365ConnectorUtil.toJsonValue(skus) + ", " + "\"User\" : " + O365ConnectorUtil.toJsonValue(users) + "}";
                O365ConnectorUtil.log("***Binding details completed***");
                message = fullscanJsonString;
                O365ConnectorUtil.log("####:: O365FullDiscovery End ::####");
            }
            // Collapses every run of whitespace, including line breaks inside values, into one
            // space, so the reply is always a single line. For example, "a\r\n  b" becomes "a b".
            // This also strips the trailing "\n" that several helpers append.
            message = System.Text.RegularExpressions.Regex.Replace(message, @"[\r\n\s]+", " ");
            // Results longer than 100000 characters are not returned. They go to o365result.json
            // under integration/o365, beside the parent of the working directory, and the caller
            // receives only "Success". The file is overwritten on every large result.
            if (message.Length > 100000)
            {
                string separator = Path.DirectorySeparatorChar.ToString();
                //Create flie path
                String path = Directory.GetParent(Environment.CurrentDirectory) + separator + "integration" + separator + "o365";
                //Check whether directory exisits
                if (!Directory.Exists(path))
                {
                    //Create directory if not exists
                    Directory.CreateDirectory(path);
                }
                //Write JSON to file
                File.WriteAllText(path + separator + "o365result.json", message);
                //Display message after successful JSON file creation
                O365ConnectorUtil.log("JSON file created successfully.");
                O365ConnectorUtil.log("O365 operation end at " + DateTime.Now);
                return "Success";
            }
            O365ConnectorUtil.log("O365 operation end at " + DateTime.Now);
            return message;

        }
    }
}
