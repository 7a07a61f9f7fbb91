/*
 * Defines an empty Permissions class with a parameterless constructor and no members.
 */
using System.DirectoryServices;

namespace lapscheck.Tests
{
    internal class Permissions
    {
        public Permissions()
        {

        }
    }
}
