using System;
namespace GuardDesk{
/// <summary>
/// Both times are UTC; ExpiresUtc is DateTime.MinValue for a code that never had a membership, and
/// LastPaidPlan is monthly, annual or null.
/// </summary>
internal sealed class MembershipStatus{internal bool Active{get;set;}internal DateTime ExpiresUtc{get;set;}internal DateTime ServerUtc{get;set;}internal string LastPaidPlan{get;set;}}
}
