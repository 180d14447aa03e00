/*
 * Declares a client that manages an access code and fetches membership status, and a disposable
 * guard that owns a window and controls membership access.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
namespace GuardDesk{
internal interface IMembershipClient{
string GetOrCreateAccessCode();
void UseAccessCode(string code);
Task<MembershipStatus> GetStatusAsync();
Task<MembershipStatus> GetStatusAsync(string candidateCode);
}
internal interface IMembershipGuard:IDisposable{
Window Window{get;}
void AttachMembership(MembershipPage page,Func<bool> isValid);
void SetMembershipAccess(bool allowed);
void OpenWindow();
}
}
