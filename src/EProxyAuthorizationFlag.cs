/*
 * Lists internal proxy authorization states; zero, the default value of the enum, means undefined.
 */
namespace ObtaRen
{
	enum EProxyAuthorizationFlag
	{
		EPAF_Undefined			= 0,
		EPAF_NeedAuthorization	= 1,
		EPAF_NoAuthorization	= 2,
		EPAF_Cancel				= 3
	}
}
