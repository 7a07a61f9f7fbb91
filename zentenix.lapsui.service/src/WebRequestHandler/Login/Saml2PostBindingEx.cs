/*
 * Declares an empty internal class with no members or behaviour.
 */
namespace zentenix.lapsui.service.WebRequestHandler.Login
{
	internal class Saml2PostBindingEx
	{
	}
}
