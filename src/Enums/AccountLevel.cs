/*
 * Account tiers numbered from zero, with UNSET at -1 meaning no level is assigned.
 */
namespace BeldaTra.Enums
{
	public enum AccountLevel { VIP = 0, EXPERT = 1, PRO = 2, UNSET = -1 }
}
