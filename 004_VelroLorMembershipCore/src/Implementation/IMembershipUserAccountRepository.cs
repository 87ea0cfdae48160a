/*
 * Extends the MembershipReboot account repository contracts with tenant queries: one tenant's
 * accounts, and all tenant names.
 */
using BrockAllen.MembershipReboot;
using System.Collections.Generic;

namespace VelroLor.Membership.Core.Implementation
{
    public interface IMembershipUserAccountRepository : IUserAccountRepository, IUserAccountRepository<UserAccount>
    {      

        IEnumerable<UserAccount> GetAllByTenant(string tenant);

        List<string> GetTenants();
    }
}
