// Stand-in for the Veldato survey API (/api/v1) and its OAuth sign-in server (/connect), for running the CLI here: everything is kept in memory.
using System.Security.Cryptography; using System.Text; using System.Text.Json.Nodes;
var app=WebApplication.Create(args);var gate=new SemaphoreSlim(1);var db=new Dictionary<string,List<JsonObject>>{["segments"]=[],["surveys"]=[],["quotes"]=[],["runs"]=[]};
var devices=new List<Device>();var access=new Dictionary<string,(string scope,DateTimeOffset expires)>();var refresh=new Dictionary<string,(string scope,string access)>();var keys=new Dictionary<string,string>();
var catalog=new Dictionary<string,(string name,string[] regions)>{["AR"]=("Argentina",["Buenos Aires","Córdoba","Cuyo","Noroeste","Patagonia"]),["CL"]=("Chile",["Norte","Centro","Sur"]),["MX"]=("México",["Norte","Centro","Sur"])};int[] areas=[0,1,2];int minAge=18,maxAge=90;
// One request at a time; a Fail becomes {"error":...} with its status, and /api/v1 needs a live access token.
app.Use(async(c,next)=>{await gate.WaitAsync();try{if(c.Request.Path.StartsWithSegments("/api/v1")){var h=c.Request.Headers.Authorization.ToString();if(!h.StartsWith("Bearer ")||!access.TryGetValue(h[7..],out var t)||t.expires<DateTimeOffset.UtcNow)throw new Fail(401,"invalid_token");c.Items["scope"]=t.scope;}await next(c);}catch(Fail f){await Results.Json(new{error=f.Message},statusCode:f.Code).ExecuteAsync(c);}finally{gate.Release();}});
object Issue(string scope){var a=RandomNumberGenerator.GetHexString(32,true);var r=RandomNumberGenerator.GetHexString(32,true);access[a]=(scope,DateTimeOffset.UtcNow.AddSeconds(3600));refresh[r]=(scope,a);return new{access_token=a,refresh_token=r,token_type="Bearer",expires_in=3600,scope};}
app.MapPost("/connect/device",async(HttpRequest q)=>{var f=await q.ReadFormAsync();if(f["client_id"]!="veldato-cli")throw new Fail(400,"invalid_client");var d=new Device(RandomNumberGenerator.GetHexString(32,true),RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ",8),f["scope"].ToString(),DateTimeOffset.UtcNow.AddSeconds(600));devices.Add(d);var uri=$"{q.Scheme}://{q.Host}/device";return new{device_code=d.Code,user_code=d.UserCode,verification_uri=uri,verification_uri_complete=uri+"?user_code="+d.UserCode,expires_in=600,interval=1};});
// Any pending user code is approved by a plain GET to this page, with no sign-in or consent step,
// whereas in the OAuth device flow (RFC 8628) the user authenticates at the verification URI
// before the code counts as approved.
app.MapGet("/device",(string user_code)=>{var d=devices.FirstOrDefault(d=>d.UserCode==user_code&&!d.Used)??throw new Fail(404,"not_found");d.Approved=true;return $"Code {user_code} approved: return to the CLI.";});
app.MapPost("/connect/token",async(HttpRequest q)=>{var f=await q.ReadFormAsync();if(f["grant_type"]=="refresh_token"){if(!refresh.Remove(f["refresh_token"].ToString(),out var r))throw new Fail(400,"invalid_grant");access.Remove(r.access);return Issue(r.scope);}
 // Polling never gets slow_down here, whatever the interval between requests; RFC 8628 lets a
 // server answer slow_down when a client polls too often.
 var d=devices.FirstOrDefault(d=>d.Code==f["device_code"]&&f["grant_type"]=="urn:ietf:params:oauth:grant-type:device_code"&&!d.Used)??throw new Fail(400,"invalid_grant");if(d.Expires<DateTimeOffset.UtcNow)throw new Fail(400,"expired_token");if(!d.Approved)throw new Fail(400,"authorization_pending");d.Used=true;return Issue(d.Scope);});
app.MapPost("/connect/revoke",async(HttpRequest q)=>{var t=(await q.ReadFormAsync())["token"].ToString();access.Remove(t);refresh.Remove(t);return Results.Ok();});
var api=app.MapGroup("/api/v1");
JsonObject Find(string kind,string id)=>db[kind].FirstOrDefault(x=>(string)x["id"]==id)??throw new Fail(404,"not_found");
object Page(List<JsonObject> items,int? offset,int? limit)=>new{items=items.Skip(offset??0).Take(limit??25),total=items.Count,offset=offset??0,limit=limit??25};
IResult Add(string kind,string prefix,JsonObject x){x["id"]=$"{prefix}_{db[kind].Count+1}";db[kind].Add(x);return Results.Json(x,statusCode:201);}
api.MapGet("me",(HttpContext c)=>new{id="acct_1",name="Stand-in user",scope=c.Items["scope"]});
api.MapGet("billing/profile",()=>new{status="unpaid",paymentMethod=(string)null,chargedRuns=db["runs"].Count,charged=db["runs"].Sum(r=>(decimal)Find("quotes",(string)r["quoteId"])["price"])});
api.MapGet("countries",()=>catalog.Select(c=>new{code=c.Key,name=c.Value.name}));
api.MapGet("segment-catalog",(string country)=>catalog.TryGetValue(country,out var c)?new{country,minAge,maxAge,areas,filters=new{region=c.regions}}:throw new Fail(404,"not_found"));
api.MapPost("segments",(JsonObject b)=>{var country=F<string>(b,"country");F<string>(b,"name");int min=F<int>(b,"minAge"),max=F<int>(b,"maxAge");
 if(!catalog.TryGetValue(country,out var c))throw new Fail(400,"unknown country");if(min<minAge||max>maxAge||min>max)throw new Fail(400,$"ages must be {minAge} to {maxAge}, minAge <= maxAge");if(!areas.Contains(F<int>(b,"area")))throw new Fail(400,"unknown area");if(F<int>(b,"count")<1)throw new Fail(400,"count must be 1 or more");
 foreach(var(k,v)in b["filters"] as JsonObject??throw new Fail(400,"missing or invalid: filters"))if(k!="region"||(v is JsonArray a?a:[v?.DeepClone()]).Any(x=>!c.regions.Contains(x?.ToString())))throw new Fail(400,"filter not in the catalog: "+k);b["revision"]=1;return Add("segments","seg",b);});
api.MapGet("segments",(int? offset,int? limit)=>Page(db["segments"],offset,limit));
api.MapGet("segments/{id}",(string id)=>Find("segments",id));
// The stand-in's synthetic people: age, area and region follow from the segment and the person's number.
JsonObject Person(JsonObject s,int n){int min=(int)s["minAge"],age=min+n*7%((int)s["maxAge"]-min+1);var f=new JsonObject();foreach(var(k,v)in s["filters"].AsObject())f[k]=v is JsonArray a?a[n%a.Count].DeepClone():v.DeepClone();return new JsonObject{["number"]=n,["age"]=age,["area"]=(int)s["area"],["filters"]=f};}
api.MapPost("segments/{id}/preview",(string id)=>{var s=Find("segments",id);return new{segmentId=id,people=Enumerable.Range(1,(int)s["count"]).Select(n=>Person(s,n))};});
api.MapPost("surveys",(JsonObject b)=>{F<string>(b,"title");var s=Find("segments",F<string>(b,"segmentId"));if(F<int>(b,"segmentRevision")!=(int)s["revision"])throw new Fail(409,"segmentRevision is not the segment's revision");
 if(b["questions"] is not JsonArray qs||qs.Count==0)throw new Fail(400,"one question or more");foreach(var q in qs){F<string>(q,"prompt");var n=(q["options"] as JsonArray??throw new Fail(400,"missing or invalid: options")).Count;
 if(F<string>(q,"kind") switch{"single"=>n<2,"open"=>n>0,_=>true})throw new Fail(400,"kind single needs two options or more, kind open none");}b["revision"]=1;return Add("surveys","srv",b);});
api.MapGet("surveys",(int? offset,int? limit)=>Page(db["surveys"],offset,limit));
api.MapGet("surveys/{id}",(string id)=>Find("surveys",id));
api.MapPost("runs/quotes",(JsonObject b)=>{var s=Find("surveys",F<string>(b,"surveyId"));if(F<int>(b,"revision")!=(int)s["revision"])throw new Fail(409,"revision is not the survey's revision");
 int n=b["participants"] is null?(int)Find("segments",(string)s["segmentId"])["count"]:F<int>(b,"participants");if(n<1)throw new Fail(400,"participants must be 1 or more");var qs=s["questions"].AsArray().Count;
 return Add("quotes","quo",new JsonObject{["surveyId"]=(string)s["id"],["revision"]=(int)s["revision"],["participants"]=n,["questions"]=qs,["price"]=n*qs*0.05m});});
// Progress follows the clock: one participant answers every half second, and the analysis ends half a second after the last.
JsonObject Run(JsonObject r){var ms=(DateTimeOffset.UtcNow-DateTimeOffset.Parse((string)r["created"])).TotalMilliseconds;int total=(int)r["total"];r["completed"]=Math.Min(total,(int)(ms/500));r["analysis"]=ms>=total*500+500?"completed":"running";return r;}
api.MapPost("runs",(JsonObject b)=>{if(b["confirm"]?.GetValueKind()!=System.Text.Json.JsonValueKind.True)throw new Fail(400,"confirm must be true");var quote=Find("quotes",F<string>(b,"quoteId"));var key=F<string>(b,"idempotencyKey");
 if(keys.TryGetValue(key,out var id)){var old=Run(Find("runs",id));return (string)old["quoteId"]==(string)quote["id"]?Results.Json(old):throw new Fail(409,"idempotencyKey was used with another quote");}
 var r=new JsonObject{["quoteId"]=(string)quote["id"],["surveyId"]=(string)quote["surveyId"],["total"]=(int)quote["participants"],["completed"]=0,["failed"]=0,["analysis"]="running",["created"]=DateTimeOffset.UtcNow.ToString("O")};
 var created=Add("runs","run",Run(r));keys[key]=(string)r["id"];return created;});
api.MapGet("runs",(int? offset,int? limit)=>Page(db["runs"].Select(Run).ToList(),offset,limit));
api.MapGet("runs/{id}",(string id)=>Run(Find("runs",id)));
// The stand-in's answers: a single question's option is picked from the participant's number and age; an open answer is made from the profile.
(JsonObject survey,List<JsonObject> responses,JsonObject run) Responses(string id){var r=Run(Find("runs",id));var s=Find("surveys",(string)r["surveyId"]);var seg=Find("segments",(string)s["segmentId"]);var qs=s["questions"].AsArray();
 return(s,Enumerable.Range(1,(int)r["completed"]).Select(n=>{var p=Person(seg,n);int age=(int)p["age"];p["answers"]=new JsonArray(qs.Select(q=>(JsonNode)((string)q["kind"]=="single"?q["options"][(n+age/2)%q["options"].AsArray().Count].DeepClone():$"Participant {n}, {age} years old, area {p["area"]}: it depends on the price.")).ToArray());return p;}).ToList(),r);}
api.MapGet("runs/{id}/responses",(string id,int? offset,int? limit)=>Page(Responses(id).responses,offset,limit));
api.MapGet("runs/{id}/results",(string id)=>{var(s,rs,r)=Responses(id);return new{runId=id,completed=(int)r["completed"],total=(int)r["total"],analysis=(string)r["analysis"],questions=s["questions"].AsArray().Select((q,i)=>(string)q["kind"]=="single"
 ?(object)new{prompt=(string)q["prompt"],kind="single",counts=q["options"].AsArray().ToDictionary(o=>(string)o,o=>rs.Count(p=>(string)p["answers"][i]==(string)o))}:new{prompt=(string)q["prompt"],kind=(string)q["kind"],answers=rs.Count})};});
api.MapGet("runs/{id}/exports/{format}",(string id,string format)=>{var(s,rs,_)=Responses(id);if(format=="json")return Results.Json(rs);if(format!="csv")throw new Fail(404,"not_found");
 static string Csv(IEnumerable<object> row)=>string.Join(",",row.Select(v=>v.ToString() is var t&&t.IndexOfAny([',','"','\r','\n'])>=0?"\""+t.Replace("\"","\"\"")+"\"":t))+"\r\n";
 return Results.Text(Csv(new object[]{"participant","age","area"}.Concat(s["questions"].AsArray().Select(q=>(string)q["prompt"])))+string.Concat(rs.Select(p=>Csv(new object[]{p["number"],p["age"],p["area"]}.Concat(p["answers"].AsArray().Select(a=>(string)a))))),"text/csv",Encoding.UTF8);});
app.Run();
// A field that the server reads and the body lacks, or holds with another type, gives 400.
static T F<T>(JsonNode b,string k)=>b?[k] is JsonValue v&&v.TryGetValue(out T x)?x:throw new Fail(400,"missing or invalid: "+k);
class Fail(int code,string error):Exception(error){public int Code=>code;}
record Device(string Code,string UserCode,string Scope,DateTimeOffset Expires){public bool Approved,Used;}
