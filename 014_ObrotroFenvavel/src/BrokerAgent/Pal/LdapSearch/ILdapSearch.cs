/*
 * LDAP search by base DN and filter, yielding strings for one named attribute.
 */
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch
{
    public interface ILdapSearch
    {
        IList<string> Search(string baseDN, string filter, string attrName);
    }
}
