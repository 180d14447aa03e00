/*
 * Program.Main runs with Console redirected to a scripted reader, and a PreviewAccount is checked
 * directly as a membership client beside a live host, so that adopting a code is seen to depend
 * only on a paid status and an explicit UseAccessCode.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
namespace GuardDesk.Tests{
public class ProgramTests{
/// <summary>
/// ReadLine asks the delegate for each line only when Main reads, so the delegate can act on the
/// output printed so far.
/// </summary>
sealed class Lines:TextReader{readonly Func<string> next;internal Lines(Func<string> next){this.next=next;}public override string ReadLine(){return next();}}

// The start's lines: Enter, a code paid meanwhile (adopted), an unpaid code (left), then end of input.
[Fact]public void StartServesItsLinkAndAdoptsOnlyActiveCodes(){
StringWriter output=new StringWriter();string page=null,paid=new string('c',64);int line=0;TextWriter oldOut=Console.Out;TextReader oldIn=Console.In;
// Finds the purchase link printed by Main to learn the host's authority and page path.
Console.SetOut(output);Console.SetIn(new Lines(()=>{Match m=Regex.Match(output.ToString(),@"http://(127\.0\.0\.1:\d+)(/membership\.html)#sub=[0-9a-f]{64}");switch(line++){
// The code is paid before it is returned so that Main sees it as active; null ends Main's loop.
case 0:page=PreviewWebHostTests.Get(m.Groups[1].Value,m.Groups[2].Value);return "";case 1:PreviewWebHostTests.Pay(m.Groups[1].Value,paid,"monthly");return paid;case 2:return new string('d',64);default:return null;}}));
try{Program.Main();}finally{Console.SetOut(oldOut);Console.SetIn(oldIn);}
string[] lines=output.ToString().Split(new[]{Environment.NewLine},StringSplitOptions.RemoveEmptyEntries);
// lines[0] and lines[1] are the intro; lines[4] repeats lines[3] because the unpaid code is not
// adopted.
Assert.StartsWith("HTTP/1.1 200 OK",page);Assert.Contains("未开通会员",lines[2]);Assert.Contains(paid+"：会员有效至",lines[3]);Assert.Equal(lines[3],lines[4]);}

[Fact]public void ClientReadsPaidCodesAndAdoptsOnlyOnUse(){PreviewAccount a=new PreviewAccount();using(PreviewWebHost h=new PreviewWebHost(a)){
string code=a.GetOrCreateAccessCode(),other=new string('b',64);Assert.Matches("^[0-9a-f]{64}$",code);Assert.False(a.GetStatusAsync().Result.Active);
PreviewWebHostTests.Pay(h.PurchasePage.Authority,code,"annual");Assert.True(a.GetStatusAsync().Result.Active);
// Paying for another code leaves the current code unchanged.
PreviewWebHostTests.Pay(h.PurchasePage.Authority,other,"monthly");Assert.Equal("monthly",a.GetStatusAsync(other).Result.LastPaidPlan);Assert.Equal(code,a.GetOrCreateAccessCode());
a.UseAccessCode(other);Assert.Equal(other,a.GetOrCreateAccessCode());Assert.Equal("monthly",a.GetStatusAsync().Result.LastPaidPlan);}}
}
}
