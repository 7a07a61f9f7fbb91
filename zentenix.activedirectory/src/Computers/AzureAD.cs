/*
 * Declares an empty internal class with no members or behavior.
 */
namespace zentenix.activedirectory.Computers
{
    class AzureAD
    {
    }
}
