using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace GuardDesk{
// The offline preview's in-memory accounts, keyed by access code; one lock guards them all, since the
// host serves requests on pool threads. The same accounts are the program's membership client.
internal sealed class PreviewAccount:IMembershipClient{
internal sealed class Order{internal string Id,Ticket,Plan,Title;internal int Amount;internal bool Paid;}
sealed class Account{internal DateTime ExpiresUtc=DateTime.MinValue;internal string LastPaidPlan;internal readonly Dictionary<string,Order>Orders=new Dictionary<string,Order>();}
const int MaxOrders=5;readonly object gate=new object();readonly Dictionary<string,Account>accounts=new Dictionary<string,Account>();readonly Dictionary<string,KeyValuePair<string,Order>>tickets=new Dictionary<string,KeyValuePair<string,Order>>();int orders;string current;
/// <summary>
/// The order held under requestId whatever its plan, else a new unpaid one (monthly when no plan is
/// named), or null once the token holds MaxOrders orders.
/// </summary>
internal Order FindOrCreateOrder(string token,string requestId,string plan){
lock(gate){Account a;if(!accounts.TryGetValue(token,out a))accounts.Add(token,a=new Account());Order o;if(a.Orders.TryGetValue(requestId,out o))return o;if(a.Orders.Count>=MaxOrders)return null;
// Each plan has one fixed price and title; the ticket is the secret that the cashier URL carries.
bool annual=plan=="annual";o=new Order{Id=(++orders).ToString(CultureInfo.InvariantCulture),Ticket=RandomHex(32),Plan=annual?"annual":"monthly",Amount=annual?168:18,Title=annual?"年度会员":"月度会员"};a.Orders.Add(requestId,o);tickets.Add(o.Ticket,new KeyValuePair<string,Order>(token,o));return o;}
}
internal Order TicketOrder(string ticket){lock(gate){KeyValuePair<string,Order> t;return tickets.TryGetValue(ticket,out t)&&!t.Value.Paid?t.Value:null;}}
internal bool Confirm(string ticket){
// A paid order extends the membership from the later of now and the current expiry.
lock(gate){KeyValuePair<string,Order> t;if(!tickets.TryGetValue(ticket,out t)||t.Value.Paid)return false;Account a=accounts[t.Key];DateTime now=DateTime.UtcNow,from=a.ExpiresUtc>now?a.ExpiresUtc:now;a.ExpiresUtc=t.Value.Plan=="annual"?from.AddYears(1):from.AddMonths(1);a.LastPaidPlan=t.Value.Plan;t.Value.Paid=true;return true;}
}
internal MembershipStatus Status(string token){lock(gate){Account a;accounts.TryGetValue(token,out a);DateTime now=DateTime.UtcNow,expires=a==null?DateTime.MinValue:a.ExpiresUtc;return new MembershipStatus{Active=expires>now,ExpiresUtc=expires,ServerUtc=now,LastPaidPlan=a==null?null:a.LastPaidPlan};}}
public string GetOrCreateAccessCode(){lock(gate){return current??(current=RandomHex(32));}}
public void UseAccessCode(string code){lock(gate){current=code;}}
public Task<MembershipStatus> GetStatusAsync(){return GetStatusAsync(GetOrCreateAccessCode());}
public Task<MembershipStatus> GetStatusAsync(string candidateCode){return Task.FromResult(Status(candidateCode));}
static string RandomHex(int bytes){byte[] b=new byte[bytes];using(RandomNumberGenerator g=RandomNumberGenerator.Create())g.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
}
}
