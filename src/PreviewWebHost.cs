/*
 * Serves an offline membership checkout on a loopback port chosen by the OS: embedded page assets,
 * a cashier page for each order ticket, and a small JSON API under /v1/. The constructor loads the
 * assets, starts the listener and starts a background accept thread. Each connection runs on the
 * thread pool, is parsed by ReadRequest into a LocalRequest, and is routed by Dispatch, which
 * writes one response through WriteResponse. The PreviewAccount passed in holds accounts, orders
 * and tickets and is shared by every worker. Dispose stops the listener, which ends the accept
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
namespace GuardDesk{
// Demo only exposes 127.0.0.1 and enforces the Host plus exact-Origin HTTP checks.
internal sealed class PreviewWebHost:IDisposable{
/// <summary>
/// workers counts open connections and is changed only through Interlocked. stopped is volatile so
/// the accept thread sees the write made by Dispose. authority and origin are fixed once the port
/// is known and are compared exactly against request headers.
/// </summary>
readonly PreviewAccount accounts;readonly Dictionary<string,byte[]>assets=new Dictionary<string,byte[]>();readonly string authority;readonly string origin;readonly TcpListener listener=new TcpListener(IPAddress.Loopback,0);int workers;volatile bool stopped;internal Uri PurchasePage{get;private set;}
/// <summary>
/// Each asset is keyed by its URL path, so membership.js is served at /membership.js. A missing
/// embedded resource throws, so construction fails.
/// </summary>
internal PreviewWebHost(PreviewAccount accounts){this.accounts=accounts;foreach(string name in new[]{"membership.html","membership.js","membership.css"}){using(var s=typeof(PreviewWebHost).Assembly.GetManifestResourceStream("GuardDesk.PreviewWeb."+name))using(MemoryStream m=new MemoryStream()){if(s==null)throw new InvalidOperationException("离线体验缺少官网文件："+name);s.CopyTo(m);assets.Add("/"+name,m.ToArray());}}
// Port 0 lets the OS pick a free port, and the backlog is 12. authority is read after Start,
// because only then does LocalEndpoint carry the real port.
listener.Start(12);authority="127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);origin="http://"+authority;PurchasePage=new Uri(origin+"/membership.html");new Thread(Listen){IsBackground=true,Name="Membership preview checkout"}.Start();}
/// <summary>
/// Setting stopped before Stop makes the accept loop exit when the blocked AcceptTcpClient call
/// fails.
/// </summary>
public void Dispose(){stopped=true;listener.Stop();}
void Listen(){
// A SocketException after Dispose ends the loop, while one during normal running is skipped so a
// single failed accept does not stop the server.
while(!stopped){TcpClient client;try{client=listener.AcceptTcpClient();}catch(SocketException){if(stopped)break;continue;}catch(ObjectDisposedException){break;}
// At most 12 connections are served at once, and the 13th is closed immediately. Each connection
// gets 3.5-second socket timeouts, its I/O and socket errors are swallowed, and the finally block
// frees the worker slot in every case.
if(Interlocked.Increment(ref workers)>12){Interlocked.Decrement(ref workers);client.Close();continue;}ThreadPool.QueueUserWorkItem(_=>{try{using(client){client.ReceiveTimeout=client.SendTimeout=3500;using(Stream s=client.GetStream()){LocalRequest r=ReadRequest(s);if(r==null)Reply(s,"400 Bad Request","application/json","{}");else Dispatch(s,r);}}}catch(IOException){}catch(SocketException){}catch(ObjectDisposedException){}finally{Interlocked.Decrement(ref workers);}});}}
static LocalRequest ReadRequest(Stream input){
// One 16 KB buffer holds the header block and is then reused for the body.
byte[] buffer=new byte[16384];int size=0;Stopwatch timer=Stopwatch.StartNew();
// Bytes are read one at a time so nothing past the blank line is consumed, and any byte above 127
// rejects the request. The loop stops at CRLFCRLF, when the buffer is full, or after 5 seconds.
while(size<buffer.Length&&timer.Elapsed.TotalSeconds<=5){int value=input.ReadByte();if(value<0||value>127)return null;buffer[size++]=(byte)value;if(size>=4&&value==10&&buffer[size-2]==13&&buffer[size-3]==10&&buffer[size-4]==13)break;}
// The terminator is checked again because the loop can also end on buffer size or on time.
if(size<4||buffer[size-2]!=13||buffer[size-3]!=10||buffer[size-4]!=13||buffer[size-1]!=10)return null;
// The final CRLFCRLF is dropped before splitting, so lines holds only the request line and the
// headers. The request line needs exactly three space-separated parts, for example GET
// /membership.html HTTP/1.1.
string[] lines=Encoding.ASCII.GetString(buffer,0,size-4).Split(new[]{"\r\n"},StringSplitOptions.None);string[] start=lines[0].Split(' ');if(start.Length!=3||!start[2].StartsWith("HTTP/1.",StringComparison.Ordinal))return null;
// Header names must be non-empty, have no surrounding spaces and appear only once, compared
// case-insensitively. For example, two Host headers reject the whole request.
LocalRequest r=new LocalRequest{Method=start[0],Target=start[1]};for(int i=1;i<lines.Length;i++){int x=lines[i].IndexOf(':');if(x<1)return null;string key=lines[i].Substring(0,x);if(key.Trim()!=key||r.Headers.ContainsKey(key))return null;r.Headers.Add(key,lines[i].Substring(x+1).Trim());}
// Any Transfer-Encoding is refused. Content-Length must be plain digits and at most 4096, so "+5"
// and "5000" both fail. With no Content-Length header the body is empty.
int expected=0;if(r.Headers.ContainsKey("Transfer-Encoding")||(r.Headers.ContainsKey("Content-Length")&&(!int.TryParse(r.Header("Content-Length"),NumberStyles.None,CultureInfo.InvariantCulture,out expected)||expected>4096)))return null;
// Clients that send Expect: 100-continue wait for this interim reply before they send the body.
if(r.Header("Expect").Equals("100-continue",StringComparison.OrdinalIgnoreCase)){byte[] c=Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");input.Write(c,0,c.Length);input.Flush();}
// Reads exactly the declared length within 7 seconds of the first header byte. An early close or a
// timeout returns null.
size=0;while(size<expected&&timer.Elapsed.TotalSeconds<=7){int n=input.Read(buffer,size,expected-size);if(n==0)return null;size+=n;}if(size!=expected)return null;r.Body=Encoding.UTF8.GetString(buffer,0,size);return r;
}
void Dispatch(Stream stream,LocalRequest r){
// A request without an Origin header passes only if it is not a POST, so every POST must carry the
// exact origin.
if(r.Header("Host")!=authority||(r.Header("Origin")!=""&&r.Header("Origin")!=origin)||(r.Method=="POST"&&r.Header("Origin")!=origin)){Reply(stream,"403 Forbidden","application/json","{\"error\":\"origin_denied\"}");return;}
if(r.Method=="GET"&&r.Target=="/"){WriteResponse(stream,"303 See Other","text/plain",new byte[0],"Location: /membership.html\r\n");return;}
// The content type comes from the asset's extension. Query strings are not stripped, so
// /membership.js?x is not found in the table.
byte[] asset;if(r.Method=="GET"&&assets.TryGetValue(r.Target,out asset)){WriteResponse(stream,"200 OK",r.Target.EndsWith(".html")?"text/html":r.Target.EndsWith(".js")?"application/javascript":"text/css",asset,"");return;}
// The ticket must be exactly 64 lowercase hex characters before the account is asked for its
// order. GET renders the cashier page, and POST confirms only for a form body of exactly
// confirm=yes. Every other case falls through to the 404 at the end.
if(r.Target.StartsWith("/preview-checkout?ticket=",StringComparison.Ordinal)){string t=r.Target.Substring("/preview-checkout?ticket=".Length);PreviewAccount.Order o=IsHex(t,64)?accounts.TicketOrder(t):null;if(o!=null){if(r.Method=="GET"){Reply(stream,"200 OK","text/html",Cashier("/preview-checkout?ticket="+t,o));return;}if(r.Method=="POST"&&r.Header("Content-Type").Split(';')[0]=="application/x-www-form-urlencoded"&&r.Body=="confirm=yes"&&accounts.Confirm(t)){WriteResponse(stream,"303 See Other","text/plain",new byte[0],"Location: /membership.html\r\n");return;}}}
// Every /v1/ route needs a Bearer token of 64 lowercase hex characters, and the "Bearer " prefix
// is case-sensitive.
if(r.Target.StartsWith("/v1/",StringComparison.Ordinal)){string auth=r.Header("Authorization");if(!auth.StartsWith("Bearer ",StringComparison.Ordinal)||!IsHex(auth.Substring(7),64)){Reply(stream,"401 Unauthorized","application/json","{\"error\":\"invalid_credentials\"}");return;}string token=auth.Substring(7);
// The JSON is built by hand. expires_at is null when the status holds DateTime.MinValue, and plan
// is null when there is no paid plan.
if(r.Method=="GET"&&r.Target=="/v1/membership"){MembershipStatus s=accounts.Status(token);string exp=s.ExpiresUtc==DateTime.MinValue?"null":"\""+Stamp(s.ExpiresUtc)+"\"";Reply(stream,"200 OK","application/json","{\"active\":"+(s.Active?"true":"false")+",\"expires_at\":"+exp+",\"server_time\":\""+Stamp(s.ServerUtc)+"\",\"plan\":"+(s.LastPaidPlan==null?"null":"\""+s.LastPaidPlan+"\"")+"}");return;}
// A link is issued only for an active membership, and the token is placed in the URL fragment of
// the purchase page.
if(r.Method=="GET"&&r.Target=="/v1/subscription-link"){if(!accounts.Status(token).Active){Reply(stream,"403 Forbidden","application/json","{\"error\":\"membership_inactive\"}");return;}Reply(stream,"200 OK","application/json","{\"subscription_url\":\""+PurchasePage.AbsoluteUri+"#sub="+token+"\"}");return;}
// Orders are found or created by token and request id, and a null result becomes 429. A given plan
// that differs from the order's plan returns 409. A paid order gets a null checkout_url.
if(r.Method=="POST"&&r.Target=="/v1/orders"){string requestId,plan;if(r.Header("Content-Type").Split(';')[0]!="application/json"||!ReadOrder(r.Body,out requestId,out plan)){Reply(stream,"400 Bad Request","application/json","{\"error\":\"invalid_request\"}");return;}var order=accounts.FindOrCreateOrder(token,requestId,plan);if(order==null){Reply(stream,"429 Too Many Requests","application/json","{\"error\":\"order_limit\"}");return;}if(plan!=null&&order.Plan!=plan){Reply(stream,"409 Conflict","application/json","{\"error\":\"order_plan_mismatch\"}");return;}string checkout=order.Paid?"null":"\""+origin+"/preview-checkout?ticket="+order.Ticket+"\"";Reply(stream,"200 OK","application/json","{\"order_id\":\""+order.Id+"\",\"paid\":"+(order.Paid?"true":"false")+",\"plan\":\""+order.Plan+"\",\"checkout_url\":"+checkout+"}");return;}}
// Anything unmatched ends here, including a known path requested with the wrong method.
Reply(stream,"404 Not Found","application/json","{\"error\":\"not_found\"}");
}
/// <summary>
/// Prints the value to the second with a literal Z, without consulting or converting its Kind.
/// </summary>
static string Stamp(DateTime value){return value.ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture);}
static bool ReadOrder(string body,out string requestId,out string plan){
// The JSON is loaded through the framework's JSON-to-XML reader, which marks each value with a
// type attribute. The root must be an object whose members are all strings: one request_id of 32
// lowercase hex characters and at most one plan of monthly or annual. Any other or repeated member
// fails, and request_id is required.
requestId=plan=null;XmlDocument d=new XmlDocument();try{using(var r=JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(body),new XmlDictionaryReaderQuotas()))d.Load(r);}catch(XmlException){return false;}XmlElement root=d.DocumentElement;if(root==null||root.GetAttribute("type")!="object")return false;foreach(XmlNode n in root.ChildNodes){XmlElement e=n as XmlElement;if(e==null||e.GetAttribute("type")!="string")return false;if(e.Name=="request_id"&&requestId==null&&IsHex(e.InnerText,32))requestId=e.InnerText;else if(e.Name=="plan"&&plan==null&&(e.InnerText=="monthly"||e.InnerText=="annual"))plan=e.InnerText;else return false;}return requestId!=null;
}
/// <summary>
/// Only lowercase hex is accepted, so A through F in uppercase are rejected.
/// </summary>
static bool IsHex(string value,int length){if(value.Length!=length)return false;foreach(char c in value){if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))return false;}return true;}
static string Cashier(string path,PreviewAccount.Order order){
// The form posts confirm=yes to the given ticket path, which is exactly the body Dispatch accepts
// as confirmation.
return "<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>模拟收银台 · Claude 环境守护</title><style>body{background:#f8f7f3;color:#232b29;font:16px/1.65 system-ui,sans-serif;margin:0;padding:10vh 20px}main{max-width:430px;background:white;border:1px solid #dddcd6;border-radius:18px;margin:auto;padding:32px}h1{font-size:24px}strong{font-size:36px}button,a{font:inherit}button{border:0;background:#233c35;color:white;border-radius:8px;padding:10px 18px;cursor:pointer}a{color:#315946;margin-left:12px}</style><main><p>Claude 环境守护</p><h1>模拟收银台</h1><strong>¥"+order.Amount+"</strong><p>"+order.Title+" · 本次体验不会扣款。</p><form method=\"post\" action=\""+path+"\"><input type=\"hidden\" name=\"confirm\" value=\"yes\"><button type=\"submit\">模拟付款成功</button><a href=\"/membership.html\">返回官网</a></form></main></html>";
}
/// <summary>
/// Sends a UTF-8 text body with no extra headers.
/// </summary>
static void Reply(Stream output,string status,string type,string text){WriteResponse(output,status,type,Encoding.UTF8.GetBytes(text),"");}
static void WriteResponse(Stream output,string status,string type,byte[] body,string extra){
// extra must be empty or end in CRLF, because it is inserted directly between the other headers.
// Every response closes the connection and disallows caching and framing.
string head="HTTP/1.1 "+status+"\r\nContent-Type: "+type+"; charset=utf-8\r\nContent-Length: "+body.Length.ToString(CultureInfo.InvariantCulture)+"\r\n"+extra+"Connection: close\r\nCache-Control: no-store\r\nReferrer-Policy: strict-origin\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'; object-src 'none'; base-uri 'none'; form-action 'self'\r\n\r\n";
byte[] bytes=Encoding.ASCII.GetBytes(head);output.Write(bytes,0,bytes.Length);output.Write(body,0,body.Length);output.Flush();
}
/// <summary>
/// Header returns an empty string for a missing header, so Dispatch can compare values and call
/// Split without checking for null.
/// </summary>
sealed class LocalRequest{internal string Method,Target,Body;internal readonly Dictionary<string,string>Headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);internal string Header(string name){string v;return Headers.TryGetValue(name,out v)?v:"";}}
}
}
