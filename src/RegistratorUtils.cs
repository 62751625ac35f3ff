/*
 * Declares RegistratorUtils, a class with no members, in the SyteRen namespace.
 */
using Microsoft.Win32;
using System.Security.Principal;

namespace SyteRen
{
    class RegistratorUtils
    {
    }
}
