/*
 * Keeps an OAuth sign-in for one server origin on disk: Login runs the device authorization flow
 * and saves the token response, Access returns an access token and refreshes it once the stored
 * expiry passes, and Logout revokes the stored tokens and deletes the file. Each of them reads or
 * writes the session file only while holding the exclusive lock file in the same per-origin
 * folder. On Windows the file is encrypted for the current user; elsewhere it is JSON created with
 * owner-only permissions.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace Veldato.Cli;
/// <summary>
/// Token endpoints are posted to http as relative paths. origin only names the storage folder and
/// the API resource.
/// </summary>
sealed class Session(HttpClient http, Uri origin) {
    const string Client="veldato-cli",Scopes="account:read billing:read segments:read segments:write surveys:read surveys:write runs:read runs:execute offline_access";
    /// <summary>
    /// Each origin gets its own folder, named by the first 12 hex digits of the SHA-256 of its URI.
    /// VELDATO_HOME replaces only the base folder.
    /// </summary>
    readonly string folder = Path.Combine(Environment.GetEnvironmentVariable("VELDATO_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Veldato","cli"),Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri))).Substring(0,12));
    string FilePath=>Path.Combine(folder,"session");
    /// <summary>
    /// The owner-only mode is set again on every call, even when the folder already exists.
    /// </summary>
    void MakeFolder(){Directory.CreateDirectory(folder);if(!OperatingSystem.IsWindows())File.SetUnixFileMode(folder,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);}
    /// <summary>
    /// Opening with FileShare.None throws IOException while another handle holds the file, so this
    /// retries every 50 ms and rethrows after 30 seconds. Disposing the returned stream releases
    /// the lock.
    /// </summary>
    async Task<FileStream> Lock(){MakeFolder();var path=Path.Combine(folder,"lock");DateTimeOffset limit=DateTimeOffset.UtcNow.AddSeconds(30);while(true){try{return new(path,new FileStreamOptions{Mode=FileMode.OpenOrCreate,Access=FileAccess.ReadWrite,Share=FileShare.None,UnixCreateMode=OperatingSystem.IsWindows()?null:UnixFileMode.UserRead|UnixFileMode.UserWrite});}catch(IOException){if(DateTimeOffset.UtcNow>=limit)throw;await Task.Delay(50);}}}
    JsonObject Load(){if(!File.Exists(FilePath))throw new InvalidOperationException("Sign in first: veldato auth login");var body=File.ReadAllBytes(FilePath);if(OperatingSystem.IsWindows())body=ProtectedData.Unprotect(body,null,DataProtectionScope.CurrentUser);return JsonNode.Parse(body)!.AsObject();}
    /// <summary>
    /// Stores an absolute expiry 60 seconds early: with expires_in 3600 at Unix time 1000 it saves
    /// 4540. The body goes to a random temp file, then replaces the session file in one move, so a
    /// reader never sees a partial write. It relies on Lock having created the folder.
    /// </summary>
    void Save(JsonObject data){data["expires"]=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+data["expires_in"]!.GetValue<int>()-60;var body=Encoding.UTF8.GetBytes(data.ToJsonString());if(OperatingSystem.IsWindows())body=ProtectedData.Protect(body,null,DataProtectionScope.CurrentUser);string temp=Path.Combine(folder,Guid.NewGuid().ToString("N"));using(var file=new FileStream(temp,new FileStreamOptions{Mode=FileMode.CreateNew,Access=FileAccess.Write,UnixCreateMode=OperatingSystem.IsWindows()?null:UnixFileMode.UserRead|UnixFileMode.UserWrite}))file.Write(body);File.Move(temp,FilePath,true);}
    /// <summary>
    /// The HTTP status is not checked, so callers detect OAuth failures through the "error" field
    /// of the JSON body.
    /// </summary>
    async Task<JsonObject> Post(string path,Dictionary<string,string> values){using var response=await http.PostAsync(path,new FormUrlEncodedContent(values));return await response.Content.ReadFromJsonAsync<JsonObject>()??throw new InvalidDataException("Missing OAuth response");}
    /// <summary>
    /// Opening the browser is best effort, and a Win32Exception is ignored because the link is
    /// already printed.
    /// </summary>
    public async Task Login(bool open){var start=await Post("/connect/device",new(){["client_id"]=Client,["scope"]=Scopes,["resource"]=new Uri(origin,"/api/v1").AbsoluteUri});if(start["error"]is not null)throw new InvalidOperationException(start["error"]!.ToString());string link=start["verification_uri_complete"]?.ToString()??start["verification_uri"]!.ToString();Console.Error.WriteLine($"Open {link}   Code: {start["user_code"]}");if(open){try{Process.Start(new ProcessStartInfo(link){UseShellExecute=true});}catch(Win32Exception){}}
        int interval=start["interval"]?.GetValue<int>()??5;DateTimeOffset expires=DateTimeOffset.UtcNow.AddSeconds(start["expires_in"]!.GetValue<int>());
        // Waits before each poll. slow_down adds 5 seconds to the interval, authorization_pending
        // keeps polling, and any other error aborts.
        while(DateTimeOffset.UtcNow<expires){await Task.Delay(TimeSpan.FromSeconds(interval));var token=await Post("/connect/token",new(){["client_id"]=Client,["grant_type"]="urn:ietf:params:oauth:grant-type:device_code",["device_code"]=start["device_code"]!.ToString()});string? error=token["error"]?.ToString();if(error=="slow_down")interval+=5;else if(error=="authorization_pending"){}else if(error!=null)throw new InvalidOperationException(error);else {using(await Lock())Save(token);return;}}
        throw new InvalidOperationException("expired_token");}
    /// <summary>
    /// The check and the refresh happen under one lock, so concurrent processes refresh only once.
    /// If the refresh reply omits refresh_token, the old one is kept.
    /// </summary>
    public async Task<string> Access(){await using var guard=await Lock();var data=Load();if(data["expires"]!.GetValue<long>()<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()){string? renew=data["refresh_token"]?.ToString();if(renew==null)throw new InvalidOperationException("Sign in again: veldato auth login");data=await Post("/connect/token",new(){["client_id"]=Client,["grant_type"]="refresh_token",["refresh_token"]=renew});if(data["error"]!=null)throw new InvalidOperationException("Session expired. Run veldato auth login.");data["refresh_token"]??=renew;Save(data);}return data["access_token"]!.ToString();}
    /// <summary>
    /// Returns quietly when there is no session. A non-success revoke throws before the file is
    /// deleted.
    /// </summary>
    public async Task Logout(){await using var guard=await Lock();if(!File.Exists(FilePath))return;var data=Load();foreach(string item in new[]{"access_token","refresh_token"}){var token=data[item];if(token!=null){using var reply=await http.PostAsync("/connect/revoke",new FormUrlEncodedContent(new Dictionary<string,string>{["client_id"]=Client,["token"]=token.ToString()!}));reply.EnsureSuccessStatusCode();}}File.Delete(FilePath);}
}
