/*
 * Credential kinds numbered from one, so a default zero value matches no named kind.
 */
namespace ValbeLia
{
	public enum CredType
	{
	  ctWIN = 1,
	  ctESX = 2,
	  ctSSH = 3,
	  ctAWS = 4,
	  ctSNMP = 5,
	  ctCUSTOM = 6
	};
}
