/*
 * Registers nine change rules, one for each pairing of added, updated or deleted with the .xps,
 * .oxps and .dwfx extensions, each under its own fixed GUID. DraftSearchServer hands an instance
 * to the events changes handler, alongside the ChangeProcessor that turns matching changes into
 * index jobs.
 */
using System;
using Ascon.Pilot.DataClasses;
using Pilot.Connection.Rules;

namespace DraftSearch.Server
{
    internal class DraftSearchRulesManager : RulesManager
    {
        public DraftSearchRulesManager()
        {
            // Supporting another extension means adding a rule for each of the three change types
            // here, together with an entry in SupportedFiles.
            CreateRule(new Guid("261B0E13-B21D-42A0-96AB-78383B6CD374"), ChangeType.Added,
                SupportedFiles.XPS_FILE_EXTENSION);
            CreateRule(new Guid("3C13362F-CB0F-426D-96C2-924FD69A7E87"), ChangeType.Updated,
                SupportedFiles.XPS_FILE_EXTENSION);
            CreateRule(new Guid("3FB677F1-87A1-4CBF-A3EF-5C5D1D553818"), ChangeType.Deleted,
                SupportedFiles.XPS_FILE_EXTENSION);

            CreateRule(new Guid("352743CC-3B41-4992-8A63-DC428118639E"), ChangeType.Added,
                SupportedFiles.OXPS_FILE_EXTENSION);
            CreateRule(new Guid("A141D6F6-BB13-4253-8197-553F5C6D1B2E"), ChangeType.Updated,
                SupportedFiles.OXPS_FILE_EXTENSION);
            CreateRule(new Guid("DC283EF0-27EF-4CA6-B989-D5CB01720D26"), ChangeType.Deleted,
                SupportedFiles.OXPS_FILE_EXTENSION);
            
            CreateRule(new Guid("EECC79CA-C16E-4809-9F81-D1547600FE1D"), ChangeType.Added,
                SupportedFiles.DWFX_FILE_EXTENSION);
            CreateRule(new Guid("76B3EF5B-CA44-4C87-B455-85CD098E6547"), ChangeType.Updated,
                SupportedFiles.DWFX_FILE_EXTENSION);
            CreateRule(new Guid("D123696E-C2DB-4F94-97E3-C4BCEB3C457C"), ChangeType.Deleted,
                SupportedFiles.DWFX_FILE_EXTENSION);
        }
    }
}
