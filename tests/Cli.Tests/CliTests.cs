/*
 * Runs the built veldato CLI as a child process against a locally started API server and checks
 * its exit code, standard output and standard error. Server is a class fixture, so one server
 * starts per test class, and CliTests receives it through its primary constructor. The helpers
 * build on each other: Start launches the process, RunWith collects its output, Run points it at
 * the fixture's origin, and Json asserts success and parses the result. SignIn completes a
 * browserless login, and Create sends a JSON body through standard input. Each test works in a
 * fresh temporary VELDATO_HOME, so sessions and files never pass from one test to another.
 */
using System.Diagnostics; using System.Net; using System.Net.Sockets; using System.Text; using System.Text.Json.Nodes;
using Xunit;
namespace Cli.Tests;
/// <summary>The stand-in server from stubs/ApiServer on a free loopback port, ended by its process id.</summary>
public sealed class Server:IDisposable{
    public readonly string Origin; readonly Process process;
    /// <summary>
    /// Binding to port 0 lets the OS choose a free port; the listener is stopped again so the
    /// server can bind that port itself.
    /// </summary>
    public Server(){var l=new TcpListener(IPAddress.Loopback,0);l.Start();Origin=$"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";l.Stop();
        // Reading the output asynchronously keeps draining the server's redirected stdout.
        process=Process.Start(new ProcessStartInfo("dotnet"){ArgumentList={Path.Combine(AppContext.BaseDirectory,"ApiServer.dll"),"--urls",Origin},RedirectStandardOutput=true});process.BeginOutputReadLine();
        // Any HTTP reply, even 401, counts as ready because GetAsync does not throw on status
        // codes. A refused connection surfaces from Wait as AggregateException and is retried
        // every 100 ms; after 150 tries the filter stops matching, and the exception fails the
        // fixture.
        using var http=new HttpClient();for(int i=0;;i++){try{http.GetAsync(Origin+"/api/v1/me").Wait();return;}catch(AggregateException)when(i<150){Thread.Sleep(100);}}}
    /// <summary>
    /// Kill(true) ends the whole process tree, not only the dotnet host.
    /// </summary>
    public void Dispose(){Process.GetProcessById(process.Id).Kill(true);process.Dispose();}
}
/// <summary>Each test runs the built CLI as a user does, with a VELDATO_HOME of its own.</summary>
public class CliTests(Server server):IClassFixture<Server>{
    static readonly HttpClient http=new();
    static string Home()=>Directory.CreateTempSubdirectory("veldato").FullName;
    /// <summary>
    /// The UTF-8 encoding without a byte-order mark means piped JSON bodies reach the CLI beginning
    /// with their first character.
    /// </summary>
    Process Start(string home,string origin,string input,string[] args){var p=new ProcessStartInfo("dotnet"){RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),Environment={["VELDATO_ORIGIN"]=origin,["VELDATO_HOME"]=home}};p.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory,"veldato.dll"));foreach(var a in args)p.ArgumentList.Add(a);
        // Standard input is always closed, so a command reading from "-" sees end of input; a null
        // input leaves it empty.
        var process=Process.Start(p);if(input!=null)process.StandardInput.Write(input);process.StandardInput.Close();return process;}
    /// <summary>
    /// Both streams are read concurrently before waiting for exit, so neither pipe can fill and
    /// stall the child.
    /// </summary>
    async Task<(int code,string output,string error)> RunWith(string home,string origin,string input,params string[] args){using var p=Start(home,origin,input,args);var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();await p.WaitForExitAsync();return(p.ExitCode,(await output).Trim(),(await error).Trim());}
    Task<(int code,string output,string error)> Run(string home,params string[] args)=>RunWith(home,server.Origin,null,args);
    /// <summary>
    /// On failure, the assertion message shows the CLI's standard error.
    /// </summary>
    async Task<JsonNode> Json(string home,params string[] args){var(code,output,error)=await Run(home,args);Assert.True(code==0,error);return JsonNode.Parse(output);}
    /// <summary>
    /// The session lives in the only subdirectory of home; Single throws if there are none or
    /// several.
    /// </summary>
    static string SessionFile(string home)=>Path.Combine(Directory.GetDirectories(home).Single(),"session");
    /// <summary>
    /// With --no-browser, the first stderr line carries the login link as its second
    /// space-separated word. Fetching that link lets the waiting CLI finish and report that it is
    /// authenticated.
    /// </summary>
    async Task<string> SignIn(){var home=Home();using var p=Start(home,server.Origin,null,["auth","login","--no-browser"]);var link=(await p.StandardError.ReadLineAsync()).Split(' ')[1];(await http.GetAsync(link)).EnsureSuccessStatusCode();
        var output=await p.StandardOutput.ReadToEndAsync();await p.WaitForExitAsync();Assert.Equal(0,p.ExitCode);Assert.Equal("{\"authenticated\":true}",output.Trim());return home;}
    /// <summary>
    /// "--file -" makes the CLI read the body from standard input; the new object's id is returned.
    /// </summary>
    async Task<string> Create(string home,string kind,string body){var(code,output,error)=await RunWith(home,server.Origin,body,kind,"create","--file","-");Assert.True(code==0,error);return (string)JsonNode.Parse(output)["id"];}

    [Fact] public async Task Version_usage_and_unknown_command(){
        Assert.Equal((0,"0.1.1",""),await Run(Home(),"--version"));
        // No arguments, --help and capabilities all print the usage banner to stdout and exit 0.
        foreach(var args in new[]{[],["--help"],new[]{"capabilities"}}){var(code,output,_)=await Run(Home(),args);Assert.Equal(0,code);Assert.StartsWith("Veldato CLI 0.1.1",output);}
        // An unknown command exits 1, with the banner on stderr and nothing on stdout.
        var(c,o,e)=await Run(Home(),"bogus","thing");Assert.Equal((1,""),(c,o));Assert.StartsWith("Veldato CLI 0.1.1",e);}
    [Fact] public async Task Schemas_print_the_example_bodies(){
        // The survey example carries the placeholder REPLACE, which the survey test swaps for a
        // real segment id.
        Assert.Equal("AR",(string)(await Json(Home(),"schema","segment"))["country"]);Assert.Equal("REPLACE",(string)(await Json(Home(),"schema","survey"))["segmentId"]);}
    [Fact] public async Task Bad_origins_and_a_missing_session_are_refused(){
        // A non-loopback http origin and an origin with credentials are both refused before
        // anything is written to home.
        foreach(var origin in new[]{"http://example.com",server.Origin.Replace("//","//user:pw@")}){var home=Home();Assert.Equal((1,"","HTTPS required"),await RunWith(home,origin,null,"countries","list"));Assert.Empty(Directory.GetFileSystemEntries(home));}
        Assert.Equal((1,"","Sign in first: veldato auth login"),await Run(Home(),"countries","list"));}
    [Fact] public async Task Sign_in_account_billing_renewal_and_sign_out(){
        // The session directory name is 12 lowercase hex digits, and the file is readable and
        // writable only by its owner.
        var home=await SignIn();var file=SessionFile(home);Assert.Matches("^[0-9a-f]{12}$",Path.GetFileName(Path.GetDirectoryName(file)));Assert.Equal(UnixFileMode.UserRead|UnixFileMode.UserWrite,File.GetUnixFileMode(file));
        foreach(var command in new[]{"auth status","account show"})Assert.Contains("runs:execute",(string)(await Json(home,command.Split(' ')))["scope"]);
        Assert.Equal("unpaid",(string)(await Json(home,"billing","status"))["status"]);
        // Setting expires to 0 makes the stored token look expired, so the next call has to renew
        // it.
        var session=JsonNode.Parse(File.ReadAllText(file));var old=(string)session["access_token"];session["expires"]=0;File.WriteAllText(file,session.ToJsonString());
        // The renewed token is written back to the session file and differs from the old one.
        Assert.Contains((await Json(home,"countries","list")).AsArray(),c=>(string)c["code"]=="AR");var renewed=(string)JsonNode.Parse(File.ReadAllText(file))["access_token"];Assert.NotEqual(old,renewed);
        Assert.Equal((0,"{\"authenticated\":false}",""),await Run(home,"auth","logout"));Assert.False(File.Exists(file));
        // After logout, the server rejects the renewed token, so logout ends the session on the
        // server as well as locally.
        using var me=new HttpRequestMessage(HttpMethod.Get,server.Origin+"/api/v1/me"){Headers={Authorization=new("Bearer",renewed)}};Assert.Equal(HttpStatusCode.Unauthorized,(await http.SendAsync(me)).StatusCode);}
    [Fact] public async Task Segments_fields_create_list_show_and_preview(){
        var home=await SignIn();Assert.Contains("Cuyo",(await Json(home,"segments","fields","--country","AR"))["filters"]["region"].AsArray().Select(v=>(string)v));
        // A flag with no value is reported by its name alone.
        Assert.Equal((1,"","Required: --country"),await Run(home,"segments","fields"));Assert.Equal((1,"","--limit"),await Run(home,"segments","list","--limit"));
        // API errors appear on stderr as the status code followed by the response body.
        Assert.Equal((1,"","404 {\"error\":\"not_found\"}"),await Run(home,"segments","fields","--country","ZZ"));
        var body=(await Run(home,"schema","segment")).output;var file=Path.Combine(home,"segment.json");File.WriteAllText(file,body);var(code,output,_)=await Run(home,"segments","create","--file",file);Assert.Equal(0,code);var id=(string)JsonNode.Parse(output)["id"];
        // total is read before the second create; the truncated JSON body is refused with exit 1.
        var total=(int)(await Json(home,"segments","list"))["total"];File.WriteAllText(file,"{\"name\":");Assert.Equal(1,(await Run(home,"segments","create","--file",file)).code);
        // With the old total as offset, for example 3, the list returns just the fourth item, and
        // total is now 4.
        Assert.NotEqual(id,await Create(home,"segments",body));var list=await Json(home,"segments","list","--offset",total.ToString(),"--limit","1");Assert.Equal(total+1,(int)list["total"]);Assert.Single(list["items"].AsArray());
        // Appending /preview to the id still gives 404 from show, so the argument is not treated
        // as a path into the preview endpoint.
        Assert.Equal("Adultos urbanos",(string)(await Json(home,"segments","show",id))["name"]);Assert.StartsWith("404 ",(await Run(home,"segments","show",id+"/preview")).error);
        Assert.Equal(5,(await Json(home,"segments","preview",id))["people"].AsArray().Count);}
    [Fact] public async Task Surveys_quotes_runs_and_exports(){
        // A segment is created from its schema, and its id replaces REPLACE in the survey schema
        // before the survey is created.
        var home=await SignIn();var survey=await Create(home,"surveys",(await Run(home,"schema","survey")).output.Replace("REPLACE",await Create(home,"segments",(await Run(home,"schema","segment")).output)));
        Assert.Contains((await Json(home,"surveys","list","--limit","1000"))["items"].AsArray(),s=>(string)s["id"]==survey);Assert.Equal(2,(await Json(home,"surveys","show",survey))["questions"].AsArray().Count);
        // Without --participants, the quote is for 5 participants; the second quote asks for 10.
        Assert.Equal(5,(int)(await Json(home,"runs","quote","--survey",survey,"--revision","1"))["participants"]);var quote=(string)(await Json(home,"runs","quote","--survey",survey,"--revision","1","--participants","10"))["id"];
        string[] execute=["runs","execute","--quote",quote,"--idempotency-key","key-"+survey];Assert.Equal((1,"","Explicit confirmation required: --yes"),await Run(home,execute));
        // A zero timeout makes wait exit with code 2 and "timeout" on stderr; the is-var pattern
        // picks out code and error.
        var run=(string)(await Json(home,[..execute,"--yes"]))["id"];Assert.Equal((2,"timeout"),((await Run(home,"runs","wait",run,"--timeout","0")) is var w?(w.code,w.error):default));
        // Reusing the idempotency key returns the same run, and only one run exists for the quote.
        Assert.Equal(run,(string)(await Json(home,[..execute,"--yes"]))["id"]);Assert.Single((await Json(home,"runs","list","--limit","1000"))["items"].AsArray(),r=>(string)r["quoteId"]==quote);
        // Waiting without a timeout returns once completed plus failed equals total.
        var done=await Json(home,"runs","wait",run);Assert.Equal((int)done["total"],(int)done["completed"]+(int)done["failed"]);Assert.NotEqual("running",(string)done["analysis"]);Assert.Equal(10,(int)(await Json(home,"runs","show",run))["completed"]);
        // The first question's answer counts add up to all 10 participants.
        Assert.Equal(10,(await Json(home,"runs","results",run))["questions"][0]["counts"].AsObject().Sum(c=>(int)c.Value));Assert.Equal(10,(int)(await Json(home,"runs","responses",run))["total"]);
        var json=Path.Combine(home,"out.json");Assert.Equal(json,(string)(await Json(home,"runs","export",run,"--format","json","--out",json))["output"]);Assert.Equal(10,JsonNode.Parse(File.ReadAllText(json)).AsArray().Count);
        var csv=Path.Combine(home,"out.csv");await Json(home,"runs","export",run,"--format","csv","--out",csv);Assert.StartsWith("participant,age,area,",File.ReadAllText(csv));
        // An unsupported format is refused with the allowed formats as the message.
        Assert.Equal((1,"","csv|json"),await Run(home,"runs","export",run,"--format","xml","--out",csv));}
}
