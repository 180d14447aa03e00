using System;
using System.Globalization;
namespace GuardDesk{
internal static class Program{
// The offline preview's start: one account and the host on it, then each non-empty line is a
// candidate code, adopted only while its membership is active; end of input stops the host.
internal static void Main(){
PreviewAccount account=new PreviewAccount();using(PreviewWebHost host=new PreviewWebHost(account)){Console.WriteLine("离线体验官网："+host.PurchasePage.AbsoluteUri+"#sub="+account.GetOrCreateAccessCode());Console.WriteLine("在浏览器中打开上面的链接购买会员；回车查看会员状态，输入已开通会员的访问码并回车可换用该访问码。");
string line;while((line=Console.ReadLine())!=null){line=line.Trim();if(line!=""&&account.GetStatusAsync(line).Result.Active)account.UseAccessCode(line);MembershipStatus s=account.GetStatusAsync().Result;
Console.WriteLine("访问码 "+account.GetOrCreateAccessCode()+"："+(s.Active?"会员有效至 "+s.ExpiresUtc.ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture)+" UTC（"+(s.LastPaidPlan=="annual"?"年度会员":"月度会员")+"）":"未开通会员"));}}
}
}
}
