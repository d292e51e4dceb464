/*
 * Supplies the shared test plumbing: it starts the web application in process on cleared security
 * tables and builds HTTP clients that expose redirects. It also provides login and JSON helpers,
 * and controls the LDAP directory through shell commands run from the repository root. Tests call
 * Start first, build their clients from the factory it returns, and dispose that factory when
 * done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using RenvoVio.TorveLio.Core;
using RenvoVio.TorveLio.Core.Metadata.DbObjects;
using RenvoVio.TorveLio.Core.ORM;
using Xunit;

// The core stand-in and TorveLioRuntime are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The example host in process, on empty tables that it seeds itself.
/// </summary>
internal static class ExampleHost
{
    /// <summary>
    /// Resolved once, when the type loads, by walking up from the test binaries to the first folder
    /// that contains stubs; both the environment variable and the directory commands depend on it.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Runs before the first use of ExampleHost, so the variable is set before any host starts; the
    /// overwrite flag of 1 replaces any value already present.
    /// </summary>
    static ExampleHost()
    {
        // The logon stand-in reads the process environment.
        setenv("LOGON_USERS_FILE", Path.Combine(Root, "stubs/native/logon-users.txt"), 1);
    }

    public static WebApplicationFactory<Program> Start(params string[] settings)
    {
        // Rows are deleted before the host is built, so startup sees empty tables; forms are
        // cleared from the static metadata for the same reason.
        Clear<SecurityUser>();
        Clear<SecurityCredential>();
        Clear<SecurityGroup>();
        Clear<SecurityGroupToSecurityUser>();
        Clear<SecurityPermission>();
        TorveLioRuntime.Metadata.Forms.Clear();
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var setting in settings)
                b.UseSetting(setting.Split('=')[0], setting.Split('=')[1]);
        });
        // Creating a client starts the server, so the application's startup has run before Start
        // returns; the client itself is not needed and is disposed at once.
        factory.CreateClient().Dispose();
        return factory;
    }

    public static HttpClient Client(this WebApplicationFactory<Program> factory) =>
        factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public static async Task<bool> Login(this HttpClient client, string login, string password)
    {
        var response = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["login"] = login,
            ["password"] = password
        }));
        // The login endpoint answers with a plain true or false body, and any other text makes
        // bool.Parse throw.
        return bool.Parse(await response.Content.ReadAsStringAsync());
    }

    public static async Task<JsonElement> Json(this HttpClient client, string url, HttpMethod method = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Get, url));
        return await response.Content.ReadFromJsonElement();
    }

    public static async Task<JsonElement> ReadFromJsonElement(this HttpContent content) =>
        JsonDocument.Parse(await content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Maps a login to its user id through the credential table, so the login must already have a
    /// credential.
    /// </summary>
    public static async Task<Guid> UserId(string login) => (await SecurityUser.GetCredentialByLogin(login)).SecurityUserId;

    /// <summary>
    /// Starts the stand-in directory afresh from its seed.
    /// </summary>
    public static void StartDirectory() => Run("sh", "stubs/ldap/start.sh");

    /// <summary>
    /// Removes the person entry for the given uid from the running directory, so the next import
    /// sees that user as gone.
    /// </summary>
    public static void DeleteFromDirectory(string uid) =>
        Run("ldapdelete", $"-x -H ldap://127.0.0.1:38900/ -D cn=admin,dc=corp -w admin uid={uid},ou=people,dc=corp");

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = Root });
        process.WaitForExit();
        // A nonzero exit code fails the calling test at once.
        Assert.Equal(0, process.ExitCode);
    }

    private static void Clear<T>() where T : DbObject<T> =>
        DbObject<T>.DeleteEntitiesAsync(DbObject<T>.SelectAsync().Result.Cast<DbObject<T>>().ToList()).Wait();

    private static string FindRoot(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
}
