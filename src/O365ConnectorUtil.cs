/*
 * Runs MSOnline PowerShell cmdlets for one tenant and turns their output into JSON text or short
 * error keys. The constructor finds or builds a runspace pool in a static per-tenant cache and,
 * when asked, runs Connect-MsolService in it, storing the outcome in connectionMessage. Each
 * public query then builds a PowerShell object on that pool and runs it through executeCommand or
 * runO365Report. It copies chosen members of the returned objects into Hashtables and ArrayLists,
 * which the hand-written JSON serializers turn into text. The user query runs asynchronously and
 * gathers rows through a DataAdded handler into an instance list, while the other queries run
 * synchronously, and every log line goes to a file in O365Connector.logDirectory.
 */
using System;
using System.Text;
using System.IO;
using System.Security;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
namespace CSharpO365Connector
{
    /// <summary>
    /// An instance holds one tenant's credentials and a reference to its pool, while the pools
    /// themselves live in the static cache and outlive the instance.
    /// </summary>
    class O365ConnectorUtil
    {
        /// <summary>
        /// Key into runSpaceCache and the user name of the credential passed to
        /// Connect-MsolService.
        /// </summary>
        private String tenantId;
        /// <summary>
        /// Compared with the cached password to decide whether a cached pool may be reused, and
        /// turned into the SecureString used to connect.
        /// </summary>
        private String tenantPass;
        /// <summary>
        /// Pool taken from the cache for this tenant; every query creates its PowerShell object on
        /// it.
        /// </summary>
        private RunspacePool powerShellRunspacePool;
        /// <summary>
        /// Gate read by executeCommand: when false, synchronous commands are not run and a generic
        /// error key is returned. It is set from whether the cache holds an entry for the tenant,
        /// not from the pool itself.
        /// </summary>
        private bool isRunspacePoolLoaded;
        /// <summary>
        /// "Success" after a clean Connect-MsolService, otherwise the joined error text; it is left
        /// unset when the constructor is told not to connect.
        /// </summary>
        private String connectionMessage;
        /// <summary>
        /// Shared by all instances and threads: each tenantId maps to a Hashtable with the keys
        /// "runspacePool" and "tenantPass".
        /// </summary>
        private static Hashtable runSpaceCache = new Hashtable();
        private static bool isInitialized = false;
        /// <summary>
        /// Lock taken by initializeRunspacePool so pool creation and the cache write run one thread
        /// at a time.
        /// </summary>
        private static Object lockObject = new Object();
        /// <summary>
        /// Member names copied from each user object by getPSOHash, in this order; only names
        /// listed here reach the output, and Licenses, ProxyAddresses, AlternateEmailAddresses,
        /// AlternateMobilePhones and ImmutableId get special handling there.
        /// </summary>
        public List<String> attributeList = new List<String>() {    "AlternateEmailAddresses",
                                                                    "AlternateMobilePhones",
                                                                    "BlockCredential",
                                                                    "City",
                                                                    "CloudExchangeRecipientDisplayType",
                                                                    "Country",
                                                                    "Department",
                                                                    "DisplayName",
                                                                    "Fax",
                                                                    "FirstName",
                                                                    "ImmutableId",
                                                                    "IsBlackberryUser",
                                                                    "IsLicensed",
                                                                    "LastDirSyncTime",
                                                                    "LastName",
                                                                    "LastPasswordChangeTimestamp",
                                                                    "LicenseReconciliationNeeded",
                                                                    "Licenses",
                                                                    "LiveId",
                                                                    "MSExchRecipientTypeDetails",
                                                                    "MobilePhone",
                                                                    "ObjectId",
                                                                    "Office",
                                                                    "OverallProvisioningStatus",
                                                                    "PasswordNeverExpires",
                                                                    "PasswordResetNotRequiredDuringActivate",
                                                                    "PhoneNumber",
                                                                    "PortalSettings",
                                                                    "PostalCode",
                                                                    "PreferredDataLocation",
                                                                    "PreferredLanguage",
                                                                    "ProxyAddresses",
                                                                    "ReleaseTrack",
                                                                    "SignInName",
                                                                    "SoftDeletionTimestamp",
                                                                    "State",
                                                                    "StreetAddress",
                                                                    "StrongAuthenticationProofupTime",
                                                                    "StrongAuthenticationUserDetails",
                                                                    "StrongPasswordRequired",
                                                                    "StsRefreshTokensValidFrom",
                                                                    "Title",
                                                                    "UsageLocation",
                                                                    "UserPrincipalName",
                                                                    "UserType",
                                                                    "ValidationStatus",
                                                                    "WhenCreated"
        };
        /// <summary>
        /// Filled by outputCollection_DataAdded with one Hashtable per user and serialized by
        /// getO365Users; nothing clears it, so a second user query on the same instance returns the
        /// rows of both.
        /// </summary>
        ArrayList resultList = new ArrayList();
        /// <summary>
        /// The value returned by initialize is dropped, so callers read the connection outcome
        /// through getConnectionMessage.
        /// </summary>
        public O365ConnectorUtil(string tenantId, string tenantPass, bool connectToOffice365)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;

            initialize(connectToOffice365);
        }

        /// <summary>
        /// The cache lookup has three outcomes: an entry with a matching password and a pool is
        /// reused, a matching entry whose pool was removed is rebuilt, and a missing entry or a
        /// different password is rebuilt, which also closes that tenant's old pool.
        /// </summary>
        private string initialize(bool connectToOffice365)
        {
            string connectMessage = "";
            //check the cache for existing connection to the account 
            Hashtable runSpaceDetails = (Hashtable)runSpaceCache[tenantId];
            // Example: tenant A is cached with password p1; a call with p2 fails this test and
            // goes to reInitRunspaceData, which replaces A's pool and stored password.
            if (runSpaceDetails != null && runSpaceDetails["tenantPass"].Equals(tenantPass))
            {
                log("Cached runspaceDetails found for " + tenantId);
                powerShellRunspacePool = (RunspacePool)runSpaceDetails["runspacePool"];
                //if powerShell is not null then load existing runSpacepool
                if (powerShellRunspacePool == null)
                {
                    // The entry exists but removeCurrentO365Pool has taken its pool out, leaving
                    // only "tenantPass".
                    reInitRunspaceData();
                }
                else
                {
                    log("Loading cached runspaceDetails for " + tenantId);
                    isRunspacePoolLoaded = true;
                }
            }
            else
            {
                //if runSpaceDetail null then open runSpaceConnection for tenant
                reInitRunspaceData();
            }
            //If not a test connection then connect to office 365
            if (connectToOffice365)
            {
                // Runs even when the pool came from the cache, so every new instance runs
                // Connect-MsolService again on the shared pool.
                connectMessage = connectMsolService();
            }
            log("Message for Connect MSOL service:---> " + connectMessage);
            // Empty on success, the error text otherwise.
            return connectMessage;
        }

        //This method initializes runspace pool only once for all tenants when the webserver loads initially
        private static RunspacePool initializeRunspacePool(string tenantId, string tenantPass)
        {
            // Stays null when any step below throws; reInitRunspaceData ignores the return value
            // and reads the cache instead.
            RunspacePool pool = null;
            try
            {
                lock (lockObject)
                {
                    isInitialized = false;
                    if (!isInitialized)
                    {
                        //Modules added as per the environment
                        InitialSessionState state = InitialSessionState.CreateDefault();
                        // Every runspace the pool opens starts with the MSOnline module imported,
                        // so the Msol cmdlets are available to each query.
                        state.ImportPSModule(new String[] { "MSOnline" });
                        log("About to re-initialize O365");
                        pool = RunspaceFactory.CreateRunspacePool(state);
                        // With one to two runspaces, at most two commands of this tenant run at
                        // once, and further invocations wait for a free runspace.
                        pool.SetMinRunspaces(1);
                        //increasing the pool count to handle all the scenario
                        pool.SetMaxRunspaces(2);
                        // Open is synchronous; if it throws, the catch below logs it and nothing
                        // is written to the cache, so an older entry for the tenant stays as it
                        // was.
                        pool.Open();
                        log("Successfully Initialized Local runspace..for MSOnline");
                        Hashtable runSpaceDetails = (Hashtable)runSpaceCache[tenantId];
                        if (runSpaceDetails == null)
                        {
                            runSpaceDetails = new Hashtable();
                        }
                        else // remove any current stored pool values
                        {
                            // Closes and drops the tenant's previous pool; the same entry object
                            // is then reused for the new pool and password.
                            removeCurrentO365Pool(tenantId);
                        }
                        runSpaceDetails["runspacePool"] = pool;
                        runSpaceDetails["tenantPass"] = tenantPass;
                        // Written even when the entry already existed, which is what makes a
                        // brand-new entry visible to later lookups.
                        runSpaceCache[tenantId] = runSpaceDetails;
                        log("Initialized Local RunspacePool..");
                        isInitialized = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged; the caller learns of a failure only from what the
                // cache holds.
                log(e.ToString());
            }
            return pool;
        }

        /// <summary>
        /// Rebuilds the tenant's pool, then loads this instance's fields from the cache rather than
        /// from the returned pool.
        /// </summary>
        private void reInitRunspaceData()
        {
            log("Re-Initializing RunspaceDetails");
            initializeRunspacePool(tenantId, tenantPass);
            // Example: when pool creation fails for a tenant never seen before, no entry exists
            // and the flag stays false, so later synchronous commands return the generic error
            // key.
            if (runSpaceCache[tenantId] != null)
            {
                Hashtable runSpaceDetails = (Hashtable)runSpaceCache[tenantId];
                // If an older entry survived a failed rebuild, this takes whatever pool it holds,
                // which may be null after removeCurrentO365Pool.
                powerShellRunspacePool = (RunspacePool)runSpaceDetails["runspacePool"];
                isRunspacePoolLoaded = true;
            }
            else
            {
                isRunspacePoolLoaded = false;
            }
            log("Initialization completed..");
        }

        /// <summary>
        /// Called only under lockObject from initializeRunspacePool, and only when an entry for the
        /// tenant exists.
        /// </summary>
        private static void removeCurrentO365Pool(string tenantId)
        {
            Hashtable runSpaceDetails = (Hashtable)runSpaceCache[tenantId];
            if (runSpaceDetails != null)
            {
                RunspacePool pool = (RunspacePool)runSpaceDetails["runspacePool"];
                if (pool != null)
                {
                    try
                    {
                        // Close runs before Dispose; an exception from either is logged and not
                        // rethrown.
                        pool.Close();
                        pool.Dispose();
                    }
                    catch (Exception e)
                    {
                        log("Error when closing previous runspacepool.." + e.ToString());
                    }
                    finally
                    {
                        // Runs even when Close or Dispose throws, so the entry never keeps a pool
                        // that was being shut down, while "tenantPass" remains.
                        runSpaceDetails.Remove("runspacePool");
                    }
                }
            }
        }

        /// <summary>
        /// Logs the tenant into the service through the pool, records the outcome in
        /// connectionMessage and returns the error text, which is empty on success.
        /// </summary>
        private string connectMsolService()
        {
            SecureString securePassword = new SecureString();
            // PSCredential takes a SecureString, which is built here one character at a time from
            // the plain password.
            for (int i = 0; i < tenantPass.Length; i++)
            {
                securePassword.AppendChar(tenantPass[i]);
            }
            PSCredential myCreds = new PSCredential(tenantId, securePassword);
            PowerShell powerShellObj = PowerShell.Create();
            powerShellObj.RunspacePool = powerShellRunspacePool;
            powerShellObj.AddCommand("Connect-MsolService");
            powerShellObj.AddParameter("Credential", myCreds);
            log("Connecting to Microsoft Online Service using credentials of " + tenantId);
            string errorString = "";
            // Result objects are ignored; for a connect only the error text matters.
            executeCommand(powerShellObj, ref errorString);
            // Example: an unloaded pool yields the generic error key, which then becomes
            // connectionMessage and is what getConnectionMessage reports.
            if (errorString.Length > 0)
            {
                log("Error While connecting to MSOL Services");
                connectionMessage = errorString;
            }
            else
            {
                log("Connected to MSOL Services using credentials of " + tenantId);
                connectionMessage = "Success";
            }
            return errorString;
        }

        /// <summary>
        /// Runs the command and folds every collected error into one string for the caller.
        /// </summary>
        private ICollection<PSObject> executeCommand(PowerShell powerShellObj, ref string errorString)
        {
            Collection<String> errorList = new Collection<string>();

            ICollection<PSObject> resultList = executeCommand(powerShellObj, errorList);

            StringBuilder errorBuilder = new StringBuilder();
            if (errorList != null && errorList.Count > 0)
            {
                foreach (String error in errorList)
                {
                    // Errors are joined with no separator, so "A" and "B" become "AB".
                    errorBuilder.Append(error);
                }
            }
            if (errorBuilder.ToString().Length > 0)
            {
                log("ErrorList: " + errorBuilder.ToString());
                // Left untouched when nothing failed, so callers pass in "" and test its length
                // afterwards.
                errorString = errorBuilder.ToString();
            }
            return resultList;
        }

        /// <summary>
        /// Runs the command only when a pool is loaded; otherwise it disposes the unused object and
        /// reports the generic error key once.
        /// </summary>
        private ICollection<PSObject> executeCommand(PowerShell powerShellObj, Collection<String> errorList)
        {
            ICollection<PSObject> result = null;
            if (isRunspacePoolLoaded)
            {
                result = powershellInvoke(powerShellObj, errorList);
            }
            else
            {
                // The generic key is added only when the list holds no errors yet.
                if (errorList.Count == 0)
                {
                    errorList.Add("ae.o365.csharp.some_internal_error_try_again_contact_support");
                }
                powerShellObj.Dispose();
            }
            return result;
        }
        /// <summary>
        /// Synchronous run that returns the output, or null when the error stream holds anything or
        /// Invoke throws, with the errors added to errorList.
        /// </summary>
        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, Collection<String> errorList)
        {
            ICollection<PSObject> result = null;
            try
            {
                result = powerShellObj.Invoke();
                // Output is dropped whenever any non-terminating error occurred, even if objects
                // were also returned.
                if (powerShellObj.Streams.Error.Count > 0)
                {
                    log("There is pipeline errors...");
                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        log("PipielineError: " + error.ToString());
                        string exceptionType = error.Exception.GetType().ToString();
                        Exception exception = error.Exception;
                        // Exception types are compared by full name as text; a lost-connection
                        // error becomes the key ae.o365.exception.disconnected, and any other
                        // error keeps its full text.
                        if (exceptionType.Equals("System.ServiceModel.EndpointNotFoundException") || exceptionType.Equals("System.ServiceModel.CommunicationException"))
                        {
                            log("Connection to Office 365 might have been lost: " + exception.Message);
                            errorList.Add("ae.o365.exception.disconnected");
                        }
                        else
                        {
                            string fullyQualifiedErrorId = error.FullyQualifiedErrorId;
                            log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                            errorList.Add(error.ToString());
                        }
                    }
                    // The finally block still disposes the object before this return completes.
                    return null;
                }
            }
            catch (Exception e)
            {
                log("Exception -" + e.Message);
                log(e.StackTrace);
                // A terminating error thrown by Invoke is reported by its message only.
                errorList.Add(e.Message);
            }
            finally
            {
                try
                {
                    // Disposal runs on every path, so a PowerShell object passed in here cannot be
                    // reused afterwards.
                    powerShellObj.Dispose();
                }
                catch (Exception e)
                {
                    log("Exception when disposing PowerShell Object: " + e);
                }
            }
            return result;
        }

        public string getConnectionMessage()
        {
            // Wraps connectionMessage as a one-key object {"Result":...} followed by a newline.
            return serializeToJsonString(new Hashtable() { { "Result", connectionMessage } }) + "\n";

        }

        /// <summary>
        /// Returns {"Result":"Success","TenantId":...,"TenantName":...} when connected and the
        /// company query returns an object, the raw error text when the query fails,
        /// ae.o365.error_no_account_sku when it returns nothing, and the connection outcome as JSON
        /// when not connected.
        /// </summary>
        public String getO365AccountDetails()
        {
            String errorString = "";
            if (connectionMessage.Equals("Success"))
            {
                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = powerShellRunspacePool;
                String command = "Get-MSOLCompanyInformation | select objectID, DisplayName";
                powerShellObj.AddScript(command);
                ICollection<PSObject> result = executeCommand(powerShellObj, ref errorString);
                Hashtable hash = new Hashtable();
                // Each object overwrites the same three keys, so with several objects the last one
                // wins.
                if (result != null && result.Count > 0)
                {
                    foreach (PSObject psObject in result)
                    {
                        if (psObject != null && psObject.ToString() != "")
                        {
                            hash["Result"] = "Success";
                            hash["TenantId"] = getPSObjectMemberAsString(psObject, "ObjectId");
                            hash["TenantName"] = getPSObjectMemberAsString(psObject, "DisplayName");
                        }
                    }
                    // On success the same variable carries the JSON text back to the caller.
                    errorString = serializeToJsonString(hash) + "\n";
                }
                else if (errorString.Length == 0)
                {
                    errorString = "ae.o365.error_no_account_sku";
                }
            }
            else
            {
                errorString = serializeToJsonString(new Hashtable() { { "Result", connectionMessage } }) + "\n";
            }
            return errorString;
        }

        /// <summary>
        /// Returns "" when the member is missing or its value is null, otherwise the value's
        /// ToString text.
        /// </summary>
        public string getPSObjectMemberAsString(PSObject psobject, string key)
        {
            string memberValue = "";
            if (psobject.Members[key] != null && psobject.Members[key].Value != null)
            {
                memberValue = psobject.Members[key].Value.ToString();
            }
            return memberValue;
        }

        /// <summary>
        /// filter 1 returns all users, 3 only unlicensed ones, and any other value only licensed
        /// ones, for example 2 or 5. The result is the error text when anything failed, otherwise
        /// resultList as a JSON array.
        /// </summary>
        public String getO365Users(int filter)
        {
            StringBuilder outputString = new StringBuilder();

            try
            {
                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = powerShellRunspacePool;
                // create the Command object
                powerShellObj.AddCommand("Get-MsolUser");
                // add the All parameter
                powerShellObj.AddParameter("All");

                if (filter != 1)
                {
                    String whereQuery = "$_.isLicensed -eq $TRUE";

                    if (filter == 3)  // 3->without License, 2->With Licence
                    {
                        whereQuery = "$_.isLicensed -eq $FALSE";
                    }
                    // A second AddCommand pipes the Get-MsolUser output into Where-Object.
                    powerShellObj.AddCommand("Where-Object");

                    ScriptBlock theScriptBlock = ScriptBlock.Create(whereQuery);

                    powerShellObj.AddParameter("FilterScript", theScriptBlock);

                }
                // Passing false means runO365Report disposes the object on every path.
                outputString = runO365Report(powerShellObj, false);
            }
            catch (Exception e)
            {
                log("Exception in getO365Users in csharp: " + e);
                outputString.Append(e.Message);
            }
            String output = outputString.ToString();
            // Any error text replaces the whole user list. Example: a disconnect during the scan
            // returns "ae.report.o365.disconnected" even if rows were already collected.
            if (output.Equals("") && resultList != null)
            {
                output = serializeToJsonString(resultList);
            }
            return output;
        }
        /// <summary>
        /// Runs the pipeline asynchronously while outputCollection_DataAdded gathers the rows into
        /// resultList, and returns the accumulated error text, which is empty on success.
        /// </summary>
        private StringBuilder runO365Report(PowerShell powerShellObj, bool retryOnSessionExpiry)
        {
            bool isRetried = false;
            StringBuilder outputString = new StringBuilder();

            try
            {
                PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
                // Attached before BeginInvoke so that no early row arrives without a handler.
                outputCollection.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_DataAdded);
                IAsyncResult async = powerShellObj.BeginInvoke<PSObject, PSObject>(null, outputCollection);
                // Polls every 2.5 seconds, so a pipeline that finishes just after a check waits up
                // to that long before its errors are read.
                while (async.IsCompleted == false)
                {
                    System.Threading.Thread.Sleep(2500);
                }

                // Non-terminating errors are read before EndInvoke, and each appends its text or a
                // key to the output with no separator.
                if (powerShellObj.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        try
                        {
                            String exceptionType = error.Exception.GetType().ToString();
                            Exception exception = error.Exception;
                            if (exceptionType.Equals("System.ServiceModel.EndpointNotFoundException") || exceptionType.Equals("System.ServiceModel.CommunicationException"))
                            {
                                log("Connection to Office 365 might have been lost: " + exception.Message);
                                outputString.Append("ae.report.o365.disconnected");
                            }
                            else if (exceptionType.Contains(".CommandNotFoundException"))
                            {
                                // CommandNotFoundException sets isRetried, and its message is
                                // returned like any other error.
                                isRetried = true;
                                outputString.Append(exception.Message);
                            }
                            else
                            {
                                log("Unhandled Exception: " + exceptionType);
                                log("Exception: " + exception);

                                outputString.Append(exception.Message);
                                if (exception.Data != null)
                                {
                                    log("Extra details:");
                                    // Extra exception data is only logged, never returned.
                                    foreach (DictionaryEntry de in exception.Data)
                                    {
                                        log("The key is: " + de.Key +
                                                 " and the value is: " + de.Value);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log("Exception in error processing: " + e);
                            // A failure while reading one error record is kept as text and the
                            // loop moves on to the next record.
                            outputString.Append(e.Message);
                        }
                    }
                }
                // A terminating error, which the error stream does not hold, is thrown here.
                powerShellObj.EndInvoke(async);
                // With retryOnSessionExpiry false, as getO365Users passes it, the object is always
                // disposed.
                if (!(retryOnSessionExpiry && isRetried))
                {
                    powerShellObj.Dispose();
                }
            }
            catch (Exception e)
            {
                log("Exception occurred during execution of runO365Report: " + e);
                // Messages of this kind set isRetried, which only affects whether the object is
                // disposed below.
                if (e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
                {
                    log("Session Expiry occurred during the execution of runO365Report going to reInitRunspaceData");
                    isRetried = true;
                }
                outputString.Append(e.Message);
                if (!(retryOnSessionExpiry && isRetried))
                {
                    powerShellObj.Dispose();
                }
            }

            return outputString;
        }
        /// <summary>
        /// Runs as rows arrive; ReadAll drains the collection, so each row is converted only once.
        /// </summary>
        private void outputCollection_DataAdded(object sender, DataAddedEventArgs e)
        {
            try
            {
                PSDataCollection<PSObject> outputCollection = sender as PSDataCollection<PSObject>;
                if (outputCollection != null)
                {
                    Collection<PSObject> results = outputCollection.ReadAll();
                    foreach (PSObject psObj in results)
                    {
                        // Each user becomes one Hashtable built by getPSOHash.
                        resultList.Add(getPSOHash(psObj));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure drops the rows of that read, which ReadAll has already removed from
                // the collection, and later rows are still handled.
                log("exception in outputCollection_DataAdded" + ex);
            }
        }

        //Applicable particularly for o365 user raw implementation only
        private Hashtable getPSOHash(PSObject pso)
        {
            // Builds one Hashtable per user from attributeList; members that are missing or null
            // are left out, so keys vary between users.
            Hashtable resultHash = new Hashtable();
            if (pso != null)
            {
                foreach (String attribute in attributeList)
                {
                    if (pso.Members[attribute] != null)
                    {
                        Object obj = pso.Members[attribute].Value;
                        if (obj != null)
                        {
                            if (attribute.Equals("Licenses", StringComparison.OrdinalIgnoreCase))
                            {
                                // Licenses is read by reflection on Count and the Item indexer,
                                // and each license contributes its AccountSkuId and a list of
                                // service plans.
                                Type psoType = obj.GetType();
                                int psoCount = (int)psoType.GetProperty("Count").GetValue(obj, null);
                                System.Reflection.PropertyInfo psoItem = psoType.GetProperty("Item");
                                ArrayList licenseList = new ArrayList();
                                for (int rc = 0; rc < psoCount; rc++)
                                {
                                    Object license = psoItem.GetValue(obj, new object[] { rc });
                                    Type licenseType = license.GetType();
                                    String accSkuId = (String)licenseType.GetProperty("AccountSkuId").GetValue(license, null);
                                    Object serviceStatusList = licenseType.GetProperty("ServiceStatus").GetValue(license, null);
                                    Type serviceStatusListType = serviceStatusList.GetType();
                                    System.Reflection.PropertyInfo serviceStatusCount = serviceStatusListType.GetProperty("Count");
                                    System.Reflection.PropertyInfo serviceStatusItem = serviceStatusListType.GetProperty("Item");
                                    int sscount = (int)serviceStatusCount.GetValue(serviceStatusList, null);
                                    ArrayList servicePlanList = new ArrayList();
                                    for (int k = 0; k < sscount; k++)
                                    {
                                        Object serviceStatus = serviceStatusItem.GetValue(serviceStatusList, new object[] { k });
                                        Type serviceStatusType = serviceStatus.GetType();
                                        int provisioningStatus = (int)serviceStatusType.GetProperty("ProvisioningStatus").GetValue(serviceStatus, null);
                                        // Only plans whose ProvisioningStatus is 1 or 3 are kept;
                                        // unboxing to int needs a value that is an int or an
                                        // int-based enum, otherwise it throws and the row is lost
                                        // in the DataAdded handler.
                                        if (provisioningStatus == 1 || provisioningStatus == 3)
                                        {
                                            Object servicePlan = serviceStatusType.GetProperty("ServicePlan").GetValue(serviceStatus, null);
                                            Type servicePlanType = servicePlan.GetType();
                                            string servicePlanName = servicePlanType.GetProperty("ServiceName").GetValue(servicePlan, null).ToString();
                                            string servicePlanId = servicePlanType.GetProperty("ServicePlanId").GetValue(servicePlan, null).ToString();
                                            string servicePlanServType = servicePlanType.GetProperty("ServiceType").GetValue(servicePlan, null).ToString();
                                            string servicePlanTarClass = servicePlanType.GetProperty("TargetClass").GetValue(servicePlan, null).ToString();

                                            Hashtable servicePlanHash = new Hashtable();
                                            servicePlanHash.Add("ServiceName", servicePlanName);
                                            servicePlanHash.Add("ServicePlanId", servicePlanId);
                                            servicePlanHash.Add("ServiceType", servicePlanServType);
                                            servicePlanHash.Add("TargetClass", servicePlanTarClass);
                                            servicePlanList.Add(servicePlanHash);
                                        }
                                    }
                                    Hashtable licenseHash = new Hashtable();
                                    licenseHash.Add("LicenseName", accSkuId);
                                    licenseHash.Add("ServicePlanList", servicePlanList);
                                    licenseList.Add(licenseHash);
                                }
                                // A user with no licenses gets no Licenses key rather than an
                                // empty list.
                                if (licenseList.Count > 0)
                                {
                                    resultHash[attribute] = licenseList;
                                }
                            }
                            else if (attribute.Equals("proxyaddresses", StringComparison.OrdinalIgnoreCase))
                            {
                                Type psoType = obj.GetType();
                                int psoCount = (int)psoType.GetProperty("Count").GetValue(obj, null);
                                if (psoCount > 0)
                                {
                                    ArrayList pAddresses = new ArrayList();
                                    System.Reflection.PropertyInfo psoItem = psoType.GetProperty("Item");
                                    for (int m = 0; m < psoCount; m++)
                                    {
                                        string pAddress = (string)psoItem.GetValue(obj, new object[] { m });
                                        pAddresses.Add(pAddress);
                                    }
                                    // The key is written in lowercase as "proxyaddresses", unlike
                                    // the attribute name, and only when at least one address
                                    // exists.
                                    resultHash["proxyaddresses"] = pAddresses;
                                }
                            }
                            else if (attribute.Equals("AlternateEmailAddresses", StringComparison.OrdinalIgnoreCase))
                            {
                                Type psoType = obj.GetType();
                                int psoCount = (int)psoType.GetProperty("Count").GetValue(obj, null);
                                if (psoCount > 0)
                                {
                                    ArrayList emailAddresses = new ArrayList();
                                    System.Reflection.PropertyInfo psoItem = psoType.GetProperty("Item");
                                    for (int m = 0; m < psoCount; m++)
                                    {
                                        string emailAddress = (string)psoItem.GetValue(obj, new object[] { m });
                                        emailAddresses.Add(emailAddress);
                                    }
                                    resultHash["AlternateEmailAddresses"] = emailAddresses;
                                }
                            }
                            else if (attribute.Equals("AlternateMobilePhones", StringComparison.OrdinalIgnoreCase))
                            {
                                Type psoType = obj.GetType();
                                int psoCount = (int)psoType.GetProperty("Count").GetValue(obj, null);
                                if (psoCount > 0)
                                {
                                    ArrayList mobilePhones = new ArrayList();
                                    System.Reflection.PropertyInfo psoItem = psoType.GetProperty("Item");
                                    for (int m = 0; m < psoCount; m++)
                                    {
                                        string mobilePhone = (string)psoItem.GetValue(obj, new object[] { m });
                                        mobilePhones.Add(mobilePhone);
                                    }
                                    resultHash["AlternateMobilePhones"] = mobilePhones;
                                }
                            }

                            else if (attribute.Equals("ImmutableID", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // Example: a value that decodes to 16 bytes yields both
                                    // ImmutableId and ObjectGuId; one that decodes to another
                                    // length sets ImmutableId, after which the Guid constructor
                                    // throws and ObjectGuId is missing; invalid Base64 sets
                                    // neither.
                                    byte[] mydecodedBytes = Convert.FromBase64String(obj.ToString());
                                    resultHash[attribute] = obj.ToString();
                                    resultHash["ObjectGuId"] = new Guid(mydecodedBytes).ToString();
                                }
                                catch
                                {
                                    log("Error while converting ImmutableId to ObjectGuId" + obj.ToString());
                                }
                            }
                            else
                            {
                                if (obj.GetType() == typeof(DateTime))
                                {
                                    // DateTime values become Unix seconds as text: Kind Utc is
                                    // read as UTC, while Local and Unspecified use the machine's
                                    // offset. Example: 1970-01-01 00:01:00 UTC gives "60".
                                    DateTimeOffset dto = new DateTimeOffset((DateTime)obj);
                                    long unixTime = dto.ToUnixTimeSeconds();
                                    resultHash[attribute] = unixTime.ToString();
                                }
                                else
                                {
                                    // Every other type, including booleans and enums, is stored as
                                    // its ToString text.
                                    resultHash[attribute] = obj.ToString();
                                }
                            }
                        }
                    }
                }
            }
            return resultHash;
        }

        /// <summary>
        /// Returns a JSON array of domains with lowercase keys, or ae.o365.error_no_domains_found
        /// on any error or null output; the error text itself is only logged.
        /// </summary>
        public string getAccountDomains()
        {
            PowerShell powerShellObj = PowerShell.Create();
            powerShellObj.RunspacePool = powerShellRunspacePool;
            powerShellObj.AddCommand("Get-MsolDomain");
            String errorString = "";
            ICollection<PSObject> result = executeCommand(powerShellObj, ref errorString);
            // Example: zero domains with no error gives "[]".
            if (errorString.Length == 0 && result != null)
            {
                ArrayList domainList = new ArrayList();
                foreach (PSObject psObject in result)
                {
                    if (psObject != null && psObject.ToString() != "")
                    {
                        Hashtable domainHash = new Hashtable();
                        domainHash["authentication"] = getPSObjectMemberAsString(psObject, "Authentication");
                        domainHash["capabilities"] = getPSObjectMemberAsString(psObject, "Capabilities");
                        domainHash["isdefault"] = getPSObjectMemberAsString(psObject, "IsDefault");
                        domainHash["isinitial"] = getPSObjectMemberAsString(psObject, "IsInitial");
                        domainHash["name"] = getPSObjectMemberAsString(psObject, "Name");
                        domainHash["root_domain"] = getPSObjectMemberAsString(psObject, "RootDomain");
                        domainHash["status"] = getPSObjectMemberAsString(psObject, "Status");
                        domainHash["verification_method"] = getPSObjectMemberAsString(psObject, "VerificationMethod");
                        domainList.Add(domainHash);
                    }
                }
                errorString = serializeToJsonString(domainList);
            }
            else
            {
                errorString = "ae.o365.error_no_domains_found";
            }
            return errorString;
        }

        /// <summary>
        /// Returns a JSON array of SKUs, each with its ServicePlans; unlike getPSOHash, every plan
        /// is kept here, with its ProvisioningStatus as text.
        /// </summary>
        public string getAccountSkuDetails()
        {
            PowerShell powerShellObj = PowerShell.Create();
            powerShellObj.RunspacePool = powerShellRunspacePool;
            powerShellObj.AddCommand("Get-MsolAccountSku");
            String errorString = "";
            ICollection<PSObject> result = executeCommand(powerShellObj, ref errorString);
            if (errorString.Length == 0 && result != null)
            {
                ArrayList skuList = new ArrayList();
                foreach (PSObject psObject in result)
                {
                    if (psObject != null && psObject.ToString() != "")
                    {
                        Hashtable skuHash = new Hashtable();
                        skuHash["AccountObjectId"] = getPSObjectMemberAsString(psObject, "AccountObjectId");
                        skuHash["AccountName"] = getPSObjectMemberAsString(psObject, "AccountName");
                        skuHash["AccountSkuId"] = getPSObjectMemberAsString(psObject, "AccountSkuId");
                        skuHash["ActiveUnits"] = getPSObjectMemberAsString(psObject, "ActiveUnits");
                        skuHash["ConsumedUnits"] = getPSObjectMemberAsString(psObject, "ConsumedUnits");
                        skuHash["WarningUnits"] = getPSObjectMemberAsString(psObject, "WarningUnits");
                        skuHash["SuspendedUnits"] = getPSObjectMemberAsString(psObject, "SuspendedUnits");
                        skuHash["LockedOutUnits"] = getPSObjectMemberAsString(psObject, "LockedOutUnits");
                        skuHash["TargetClass"] = getPSObjectMemberAsString(psObject, "TargetClass");
                        // ServiceStatus is read directly rather than through
                        // getPSObjectMemberAsString, and its list is walked by reflection on Count
                        // and Item.
                        Type psoType = psObject.Members["ServiceStatus"].Value.GetType();
                        object serviceStatusList = psObject.Members["ServiceStatus"].Value;
                        int psoCount = (int)psoType.GetProperty("Count").GetValue(serviceStatusList, null);
                        System.Reflection.PropertyInfo psoItem = psoType.GetProperty("Item");
                        ArrayList servicePlanList = new ArrayList();
                        for (int rc = 0; rc < psoCount; rc++)
                        {
                            Object serviceStatus = psoItem.GetValue(serviceStatusList, new object[] { rc });
                            Type serviceStatusType = serviceStatus.GetType();
                            Object servicePlan = serviceStatusType.GetProperty("ServicePlan").GetValue(serviceStatus, null);
                            Type servicePlanType = servicePlan.GetType();
                            var servicePlanName = servicePlanType.GetProperty("ServiceName").GetValue(servicePlan, null).ToString();
                            var servicePlanId = servicePlanType.GetProperty("ServicePlanId").GetValue(servicePlan, null).ToString();
                            var servicePlanServType = servicePlanType.GetProperty("ServiceType").GetValue(servicePlan, null).ToString();
                            var servicePlanTarClass = servicePlanType.GetProperty("TargetClass").GetValue(servicePlan, null).ToString();
                            var prov_status = serviceStatusType.GetProperty("ProvisioningStatus").GetValue(serviceStatus, null).ToString();
                            Hashtable servicePlanHash = new Hashtable();
                            servicePlanHash.Add("ServiceName", servicePlanName);
                            servicePlanHash.Add("ServicePlanId", servicePlanId);
                            servicePlanHash.Add("ServiceType", servicePlanServType);
                            servicePlanHash.Add("TargetClass", servicePlanTarClass);
                            servicePlanHash.Add("ProvisioningStatus", prov_status);
                            servicePlanList.Add(servicePlanHash);
                        }
                        skuHash["ServicePlans"] = servicePlanList;
                        skuList.Add(skuHash);
                    }
                }
                // The trailing newline does not matter to toJsonValue, because the text still
                // begins with "[".
                errorString = serializeToJsonString(skuList) + "\n";
            }
            else if (errorString.Length == 0)
            {
                errorString = "ae.o365.error_no_account_sku";
            }
            return errorString;
        }

        /// <summary>
        /// Keys come out in Hashtable order, which is not insertion order, and only String,
        /// Hashtable and ArrayList values get a value written.
        /// </summary>
        private static string serializeToJsonString(Hashtable hash)
        {
            string jsonString = "{";
            try
            {
                string[] keys = new string[hash.Keys.Count];
                hash.Keys.CopyTo(keys, 0);
                for (int i = 0, count = keys.Length; i < count; i++)
                {
                    string key = keys[i];
                    Object value = hash[key];
                    // Keys are written without escaping, so they need to be free of quotes and
                    // backslashes.
                    jsonString += "\"" + key + "\":";
                    // The type check goes by name suffix; any other type, such as a boxed int,
                    // leaves the key with nothing after the colon.
                    if (value.GetType().ToString().EndsWith(".String"))
                    {
                        jsonString += "\"" + escapeStringForJson(hash[key].ToString()) + "\"";
                    }
                    else if (value.GetType().ToString().EndsWith(".Hashtable"))
                    {
                        jsonString = jsonString + serializeToJsonString((Hashtable)value);
                    }
                    else if (value.GetType().ToString().EndsWith(".ArrayList"))
                    {
                        jsonString = jsonString + serializeToJsonString((ArrayList)value);
                    }
                    if (i < count - 1)
                    {
                        jsonString = jsonString + ", ";
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, for example a null value failing GetType, the text built so far
                // is kept and closed with "}", so the result can be cut short.
                log("Error when serializing: " + e.Message);
            }
            jsonString += "}";
            return jsonString;
        }

        /// <summary>
        /// Writes strings and Hashtables; elements of any other type, nested ArrayLists included,
        /// are skipped.
        /// </summary>
        private static string serializeToJsonString(ArrayList list)
        {
            string jsonString = "[";
            for (int j = 0, count = list.Count; list != null && j < count; j++)
            {
                if (list[j].GetType().ToString().EndsWith(".String"))
                {
                    jsonString += "\"" + escapeStringForJson(list[j].ToString()) + "\"";
                    // The separator is written inside each branch, after its element.
                    if (j < count - 1)
                    {
                        jsonString += ", ";
                    }
                }
                else if (list[j].GetType().ToString().EndsWith(".Hashtable"))
                {
                    jsonString = jsonString + serializeToJsonString((Hashtable)list[j]);

                    if (j < count - 1)
                    {
                        jsonString = jsonString + ", ";
                    }
                }
            }
            jsonString = jsonString + "]";
            return jsonString;
        }
        /// <summary>
        /// Keeps a JSON array as it is, and writes any other text as a JSON string.
        /// </summary>
        public static string toJsonValue(string scanResult)
        {
            // Example: "[{...}]" is returned unchanged, while ae.o365.error_no_domains_found comes
            // back wrapped in double quotes as a JSON string.
            if (scanResult.StartsWith("["))
            {
                return scanResult;
            }
            return "\"" + escapeStringForJson(scanResult) + "\"";
        }
        private static string escapeStringForJson(string inputStr)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again; for example a"b\ becomes a\"b\\. Control characters pass
            // through unchanged.
            inputStr = inputStr.Replace("\\", "\\\\");
            inputStr = inputStr.Replace("\"", "\\\"");
            return inputStr;
        }
        //logging manager starts here
        public static void log(string message)
        {
            StreamWriter fw = null;
            try
            {
                // Opens, appends and closes the file on every call; Path.Combine throws when
                // logDirectory is null, and the empty catch swallows that, so a message logged
                // before the directory is set is lost without notice.
                fw = System.IO.File.AppendText(Path.Combine(O365Connector.logDirectory, "O365Logs.txt"));
                // Each line holds the local time, the AppDomain name and the message, joined by
                // colons.
                fw.WriteLine(DateTime.Now + ":" + System.AppDomain.CurrentDomain.FriendlyName + ":" + message);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fw != null)
                {
                    // Closing in finally releases the file even when WriteLine throws.
                    fw.Close();
                }
            }
        }
    }
}
