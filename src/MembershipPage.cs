namespace GuardDesk{
/// <summary>
/// The desktop program's membership page, which a guard window attaches.
/// </summary>
internal class MembershipPage:System.Windows.Controls.Page{}
}
