/*
 * Each test starts a PreviewWebHost on a fresh PreviewAccount through Run and talks to it over raw
 * loopback TCP, checking status lines, headers and JSON fragments by substring or regex. Get, Post
 * and Order build requests on Send, and Pay chains an order, a cashier GET and a confirming
 * cashier POST. Between them the tests expect routing and static files, purchase and renewal, Host
 * and Origin checks, bearer and order-body checks, request_id reuse, the order cap, spent tickets
 * and malformed HTTP to behave as asserted.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
namespace GuardDesk.Tests{
public class PreviewWebHostTests{
/// <summary>
/// Sixty-four lowercase hex characters, the shape of a generated access code; the same text in
/// upper case is expected to be refused as a bearer.
/// </summary>
static readonly string Code=new string('a',64);
// Raw HTTP over loopback, so that the request line, Host and Origin go out exactly as written;
// {host} stands for the host's authority.
internal static string Send(string authority,string raw){using(TcpClient c=new TcpClient("127.0.0.1",int.Parse(authority.Split(':')[1],CultureInfo.InvariantCulture))){byte[] b=Encoding.UTF8.GetBytes(raw.Replace("{host}",authority));NetworkStream s=c.GetStream();s.Write(b,0,b.Length);return new StreamReader(s,Encoding.UTF8).ReadToEnd();}}
/// <summary>
/// A null token leaves out the Authorization header; the empty line ends the headers, and since
/// Send uses ReadToEnd, the reply is complete only once the host closes the connection.
/// </summary>
internal static string Get(string authority,string path,string token=null){return Send(authority,"GET "+path+" HTTP/1.1\r\nHost: {host}\r\n"+(token==null?"":"Authorization: Bearer "+token+"\r\n")+"\r\n");}
/// <summary>
/// Every POST here carries an Origin equal to the host's own authority, and Content-Length counts
/// UTF-8 bytes rather than characters.
/// </summary>
internal static string Post(string authority,string path,string token,string type,string body){return Send(authority,"POST "+path+" HTTP/1.1\r\nHost: {host}\r\nOrigin: http://{host}\r\n"+(token==null?"":"Authorization: Bearer "+token+"\r\n")+"Content-Type: "+type+"\r\nContent-Length: "+Encoding.UTF8.GetByteCount(body)+"\r\n\r\n"+body);}
static string Order(string authority,string token,string body){return Post(authority,"/v1/orders",token,"application/json",body);}
// Orders the plan under a fresh request_id, opens the cashier and pays: the three responses.
internal static string[] Pay(string authority,string token,string plan){string order=Order(authority,token,"{\"request_id\":\""+Guid.NewGuid().ToString("N")+"\",\"plan\":\""+plan+"\"}");string cashier=Regex.Match(order,"\"checkout_url\":\"http://[^/]+(/[^\"]+)\"").Groups[1].Value;return new[]{order,Get(authority,cashier),Post(authority,cashier,null,"application/x-www-form-urlencoded","confirm=yes")};}
/// <summary>
/// AdjustToUniversal makes the parsed expires_at UTC, so it can be compared with DateTime.UtcNow.
/// </summary>
static DateTime Expiry(string membership){return DateTime.Parse(Regex.Match(membership,"\"expires_at\":\"([^\"]+)\"").Groups[1].Value,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal);}
static void Run(Action<string,PreviewWebHost> test){using(PreviewWebHost h=new PreviewWebHost(new PreviewAccount()))test(h.PurchasePage.Authority,h);}

[Fact]public void SiteSendsRootToThePageAndServesItsFiles(){Run((at,h)=>{
string root=Get(at,"/");Assert.StartsWith("HTTP/1.1 303 See Other",root);Assert.Contains("Location: /membership.html\r\n",root);
Assert.Contains("Content-Type: text/html",Get(at,"/membership.html"));Assert.Contains("Content-Type: application/javascript",Get(at,"/membership.js"));Assert.Contains("Content-Type: text/css",Get(at,"/membership.css"));});}

[Fact]public void PurchaseMakesTheCodeActiveWithItsLink(){Run((at,h)=>{
string[] r=Pay(at,Code,"monthly");Assert.Contains("\"paid\":false,\"plan\":\"monthly\"",r[0]);Assert.Contains("¥18",r[1]);Assert.StartsWith("HTTP/1.1 303 See Other",r[2]);Assert.Contains("Location: /membership.html\r\n",r[2]);
// The expiry is taken before this line runs, so it lies at most a minute below now plus one month
// and never above it.
string m=Get(at,"/v1/membership",Code);Assert.Contains("\"active\":true",m);Assert.Contains("\"plan\":\"monthly\"",m);Assert.InRange(Expiry(m),DateTime.UtcNow.AddMonths(1).AddMinutes(-1),DateTime.UtcNow.AddMonths(1));
Assert.Contains("{\"subscription_url\":\""+h.PurchasePage.AbsoluteUri+"#sub="+Code+"\"}",Get(at,"/v1/subscription-link",Code));});}

/// <summary>
/// The annual payment starts from the monthly expiry, which is still in the future, so the expected
/// expiry is now plus one month plus one year.
/// </summary>
[Fact]public void RenewalExtendsFromTheCurrentExpiry(){Run((at,h)=>{Pay(at,Code,"monthly");Pay(at,Code,"annual");
string m=Get(at,"/v1/membership",Code);Assert.Contains("\"plan\":\"annual\"",m);Assert.InRange(Expiry(m),DateTime.UtcNow.AddMonths(1).AddYears(1).AddMinutes(-1),DateTime.UtcNow.AddMonths(1).AddYears(1));});}

[Fact]public void WrongHostForeignOriginAndPostWithoutOriginAreForbidden(){Run((at,h)=>{
// localhost with the right port still fails: the Host header must match the served authority
// exactly.
Assert.StartsWith("HTTP/1.1 403",Send(at,"GET /membership.html HTTP/1.1\r\nHost: localhost:"+h.PurchasePage.Port+"\r\n\r\n"));
Assert.StartsWith("HTTP/1.1 403",Send(at,"GET /membership.html HTTP/1.1\r\nHost: {host}\r\nOrigin: http://example.com\r\n\r\n"));
// A POST with a valid bearer but no Origin header is expected to be forbidden.
Assert.StartsWith("HTTP/1.1 403",Send(at,"POST /v1/orders HTTP/1.1\r\nHost: {host}\r\nAuthorization: Bearer "+Code+"\r\nContent-Type: application/json\r\nContent-Length: 2\r\n\r\n{}"));});}

[Fact]public void MissingOrMalformedBearerIsUnauthorized(){Run((at,h)=>{
Assert.StartsWith("HTTP/1.1 401",Get(at,"/v1/membership"));Assert.StartsWith("HTTP/1.1 401",Get(at,"/v1/membership",Code.ToUpperInvariant()));});}

[Fact]public void OrderBodyWithUnknownMemberOrUppercaseRequestIdIsRefused(){Run((at,h)=>{
// Both bodies fail: one has an unknown coupon member, the other an uppercase request_id.
Assert.StartsWith("HTTP/1.1 400",Order(at,Code,"{\"request_id\":\""+new string('1',32)+"\",\"coupon\":\"x\"}"));Assert.StartsWith("HTTP/1.1 400",Order(at,Code,"{\"request_id\":\""+new string('A',32)+"\"}"));});}

[Fact]public void ResentRequestIdKeepsItsOrder(){Run((at,h)=>{string id="{\"request_id\":\""+new string('1',32)+"\"";
// Reusing a request_id with a different plan gives 409, while a resend naming no plan returns the
// first body unchanged; only the text after the header block is compared.
string first=Order(at,Code,id+",\"plan\":\"annual\"}");Assert.StartsWith("HTTP/1.1 409",Order(at,Code,id+",\"plan\":\"monthly\"}"));
Assert.Equal(first.Substring(first.IndexOf("\r\n\r\n",StringComparison.Ordinal)),Order(at,Code,id+"}").Substring(first.IndexOf("\r\n\r\n",StringComparison.Ordinal)));});}

/// <summary>
/// Five distinct request_ids are accepted, matching PreviewAccount's MaxOrders, and the sixth is
/// refused.
/// </summary>
[Fact]public void OrdersPastTheLimitAreRefused(){Run((at,h)=>{for(int i=0;i<5;i++)Assert.StartsWith("HTTP/1.1 200",Order(at,Code,"{\"request_id\":\""+new string((char)('0'+i),32)+"\"}"));
Assert.Contains("429 Too Many Requests",Order(at,Code,"{\"request_id\":\""+new string('9',32)+"\"}"));});}

[Fact]public void InactiveCodeGetsNoSubscriptionLink(){Run((at,h)=>Assert.StartsWith("HTTP/1.1 403",Get(at,"/v1/subscription-link",Code)));}

/// <summary>
/// Once a ticket is paid, both opening and confirming its cashier page give 404, just as
/// TicketOrder yields null for a paid order.
/// </summary>
[Fact]public void PaidTicketIsGone(){Run((at,h)=>{string[] r=Pay(at,Code,"annual");string cashier=Regex.Match(r[0],"http://[^/]+(/preview-checkout[^\"]+)").Groups[1].Value;
Assert.StartsWith("HTTP/1.1 404",Get(at,cashier));Assert.StartsWith("HTTP/1.1 404",Post(at,cashier,null,"application/x-www-form-urlencoded","confirm=yes"));});}

[Fact]public void MalformedRequestLineOrChunkedBodyIsBadRequest(){Run((at,h)=>{
// The request line has no HTTP version; the next request sends a chunked body instead of a
// Content-Length.
Assert.StartsWith("HTTP/1.1 400",Send(at,"GET /\r\nHost: {host}\r\n\r\n"));
Assert.StartsWith("HTTP/1.1 400",Send(at,"POST /v1/orders HTTP/1.1\r\nHost: {host}\r\nOrigin: http://{host}\r\nAuthorization: Bearer "+Code+"\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n2\r\n{}\r\n0\r\n\r\n"));});}
}
}
