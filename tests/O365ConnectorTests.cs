/*
 * Exercises the connector end to end through its single entry point, O365SharpConnector, which
 * takes a user name, password, operation name and log directory and returns text that is usually
 * JSON. A static constructor points PSModulePath at the stubs folder, so the connector loads its
 * module from there. withTenants swaps in another tenant file through the MSONLINE_DATA variable
 * for the length of a block. Both routes change process-wide environment variables, so tests must
 * not overlap. The tests check each operation's reply shape, error replies for a wrong password or
 * a missing module, the result file used for large replies, and logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CSharpO365Connector;
using Xunit;

// The connector's state is static, so no two calls may run at the same time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpO365Connector.Tests
{
    /// <summary>
    /// Each test makes the back end's call against the MSOnline stand-in in stubs/ and its sample
    /// tenant, stubs/MSOnline/tenants.json.
    /// </summary>
    public class O365ConnectorTests
    {
        const String UserName = "admin@sampletenant.onmicrosoft.com";
        const String Password = "Sample-Pass1";
        /// <summary>
        /// Created once under the test output folder; call logs here whenever a test gives no
        /// prodDirectory.
        /// </summary>
        static readonly String logDirectory = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "logs")).FullName;

        static O365ConnectorTests()
        {
            // Set once, before any test runs, to the stubs folder four directories above the
            // output folder. The missing-module test swaps it out and puts it back.
            Environment.SetEnvironmentVariable("PSModulePath", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")));
        }

        static String call(String operation, String password = Password, String userName = UserName, String prodDirectory = null)
        {
            // Named optional arguments let a test change only the password, user name or log
            // directory; a null prodDirectory falls back to the shared log folder.
            return new O365Connector().O365SharpConnector(userName, password, operation, prodDirectory ?? logDirectory);
        }

        static JsonElement callForJson(String operation)
        {
            // Parse throws on a reply that is not JSON, such as the bare no-domains code, so tests
            // read such replies through call instead.
            return JsonDocument.Parse(call(operation)).RootElement;
        }

        // Runs the test's calls against the given tenants instead of the sample tenant
        static void withTenants(Object tenants, Action calls)
        {
            String tenantFile = Path.Combine(AppContext.BaseDirectory, "test-tenants.json");
            // Anonymous objects serialize with their property names as written, such as UserName,
            // Password, Company and Domains.
            File.WriteAllText(tenantFile, JsonSerializer.Serialize(tenants));
            Environment.SetEnvironmentVariable("MSONLINE_DATA", tenantFile);
            try
            {
                calls();
            }
            finally
            {
                // Cleared in finally, so a failed assertion cannot leave later tests reading the
                // temporary tenants.
                Environment.SetEnvironmentVariable("MSONLINE_DATA", null);
            }
        }

        [Fact]
        public void TestConnection_GivesSuccess_OrTheSignInError()
        {
            Assert.Equal("{\"Result\":\"Success\"}", call("TestConnection").Trim());
            // A wrong password still gives JSON: the sign-in message, with the user name in it,
            // becomes the Result value.
            Assert.Equal("{\"Result\":\"Sign-in refused for " + UserName + ": unknown user name or wrong password.\"}", call("TestConnection", "wrong").Trim());
        }

        [Fact]
        public void SaveO365Account_GivesTheCompanyInformation()
        {
            JsonElement account = callForJson("SaveO365Account");
            Assert.Equal("Success", account.GetProperty("Result").GetString());
            Assert.Equal("7c1f0a52-3d7e-4b8a-9e21-5a0c6f4d8b13", account.GetProperty("TenantId").GetString());
            Assert.Equal("Sample Tenant Ltd", account.GetProperty("TenantName").GetString());
            // Two tenants whose first calls run at the same time each get their own pool and reply
            String[] names = { "First", "Second" };
            withTenants(names.Select(name => new { UserName = name + "@tenant.example", Password, Company = new { ObjectId = name, DisplayName = name } }), () =>
            {
                String[] replies = new String[names.Length];
                // Each thread writes only its own slot of replies, so no lock is needed. Select's
                // index i is a separate variable for each lambda.
                Thread[] threads = names.Select((name, i) => new Thread(() => replies[i] = call("SaveO365Account", userName: name + "@tenant.example"))).ToArray();
                Array.ForEach(threads, thread => thread.Start());
                Array.ForEach(threads, thread => thread.Join());
                // The order is checked too: replies[0] must name First and replies[1] Second, so a
                // reply that reached the wrong tenant's call fails.
                Assert.Equal(names, replies.Select(reply => JsonDocument.Parse(reply).RootElement.GetProperty("TenantName").GetString()));
            });
        }

        [Fact]
        public void GetO365UserDetails_FiltersPlans_AndConvertsValues()
        {
            JsonElement[] users = callForJson("GetO365UserDetails").EnumerateArray().ToArray();
            Assert.Equal(2, users.Length);
            JsonElement ann = users.Single(u => u.GetProperty("DisplayName").GetString() == "Ann Lee");
            JsonElement license = Assert.Single(ann.GetProperty("Licenses").EnumerateArray());
            Assert.Equal("sampletenant:ENTERPRISEPACK", license.GetProperty("LicenseName").GetString());
            // The plan list must equal exactly these two names, in this order.
            Assert.Equal(new[] { "EXCHANGE_S_ENTERPRISE", "SHAREPOINTENTERPRISE" }, license.GetProperty("ServicePlanList").EnumerateArray().Select(p => p.GetProperty("ServiceName").GetString()));
            Assert.Equal(2, ann.GetProperty("proxyaddresses").GetArrayLength());
            Assert.Equal("03020100-0504-0706-0809-0a0b0c0d0e0f", ann.GetProperty("ObjectGuId").GetString());
            // WhenCreated comes back as a string of digits, not as date text.
            Assert.Equal("1577836800", ann.GetProperty("WhenCreated").GetString());
            // The inner quotes must come back as ordinary characters after parsing, so the
            // connector has to escape them in its JSON.
            Assert.Equal("Head of \"Sales\"", ann.GetProperty("Title").GetString());
            JsonElement bob = users.Single(u => u.GetProperty("DisplayName").GetString() == "Bob Stone");
            // For Bob the properties are absent altogether, not present with empty values.
            Assert.False(bob.TryGetProperty("ImmutableId", out _));
            Assert.False(bob.TryGetProperty("ObjectGuId", out _));
            // Without the MSOnline module the scan fails, and says so instead of giving no users
            String modulePath = Environment.GetEnvironmentVariable("PSModulePath");
            // With only an empty folder on the module path, the cmdlet cannot load, and the reply
            // must name Get-MsolUser.
            Environment.SetEnvironmentVariable("PSModulePath", Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "no-modules")).FullName);
            try
            {
                Assert.Contains("Get-MsolUser", call("GetO365UserDetails", userName: "no-module@tenant.example"));
            }
            finally
            {
                // Restored in finally so later tests still find the stubs.
                Environment.SetEnvironmentVariable("PSModulePath", modulePath);
            }
        }

        [Fact]
        public void GetO365DomainDetails_GivesLowercaseKeys_OrTheNoDomainsCode()
        {
            JsonElement domain = callForJson("GetO365DomainDetails")[0];
            Assert.Equal("sampletenant.onmicrosoft.com", domain.GetProperty("name").GetString());
            // Values arrive as strings, so a boolean reads "True".
            Assert.Equal("True", domain.GetProperty("isinitial").GetString());
            Assert.Equal("DnsRecord", domain.GetProperty("verification_method").GetString());
            // With a wrong password this operation returns a bare code rather than JSON, so the
            // test compares the raw text.
            Assert.Equal("ae.o365.error_no_domains_found", call("GetO365DomainDetails", "wrong"));
        }

        [Fact]
        public void GetO365SkuDetails_GivesEveryServicePlan()
        {
            JsonElement sku = Assert.Single(callForJson("GetO365SkuDetails").EnumerateArray());
            Assert.Equal("25", sku.GetProperty("ActiveUnits").GetString());
            // Every plan's ProvisioningStatus is kept, and each comes back as a string.
            Assert.Equal(new[] { "1", "3", "4" }, sku.GetProperty("ServicePlans").EnumerateArray().Select(p => p.GetProperty("ProvisioningStatus").GetString()));
        }

        [Fact]
        public void O365FullDiscovery_JoinsTheThreeScans()
        {
            JsonElement discovery = callForJson("O365FullDiscovery");
            Assert.Equal(2, discovery.GetProperty("Domain").GetArrayLength());
            Assert.Equal(1, discovery.GetProperty("Subscription").GetArrayLength());
            Assert.Equal(2, discovery.GetProperty("User").GetArrayLength());
            // A failed scan's error text is a JSON string
            JsonElement failed = JsonDocument.Parse(call("O365FullDiscovery", "wrong")).RootElement;
            // In full discovery, the failed domain scan's code becomes the string value of Domain.
            Assert.Equal("ae.o365.error_no_domains_found", failed.GetProperty("Domain").GetString());
        }

        [Fact]
        public void LargeReply_IsWrittenToTheResultFile()
        {
            // A 100000-character domain name makes the reply large enough that the connector
            // returns only "Success" and writes the JSON to a file.
            String domainName = new String('d', 100000);
            withTenants(new[] { new { UserName = "large@tenant.example", Password, Domains = new[] { new { Name = domainName } } } }, () =>
                Assert.Equal("Success", call("GetO365DomainDetails", userName: "large@tenant.example")));
            // The result file sits under integration/o365 in the parent of the current directory,
            // not in the log directory.
            String resultFile = Path.Combine(Directory.GetParent(Environment.CurrentDirectory).FullName, "integration", "o365", "o365result.json");
            Assert.Equal(domainName, JsonDocument.Parse(File.ReadAllText(resultFile)).RootElement[0].GetProperty("name").GetString());
        }

        [Fact]
        public void EveryCall_LogsIntoProdDirectory()
        {
            String prodDirectory = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "prod")).FullName;
            // Deleting first means the check can only pass if this call wrote the line.
            // File.Delete does nothing if the file is absent.
            File.Delete(Path.Combine(prodDirectory, "O365Logs.txt"));
            call("TestConnection", prodDirectory: prodDirectory);
            Assert.Contains("O365 operation end at", File.ReadAllText(Path.Combine(prodDirectory, "O365Logs.txt")));
        }

        [Fact]
        public void UnknownOperation_GivesAnEmptyReply()
        {
            // An unknown operation gives an empty string, not an error message.
            Assert.Equal("", call("NoSuchOperation"));
        }
    }
}
