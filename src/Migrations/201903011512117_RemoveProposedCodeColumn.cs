namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Migrations
{
    using Microsoft.Office.AppCompat.Ready365Client.Report.Sql;
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    
    [GeneratedCode("EntityFramework.Migrations", "6.2.0-61023")]
    public sealed partial class RemoveProposedCodeColumn : DbMigration
    {
        public override void Up()
        {
            DropColumn("Readiness.VbaRemediations", "ProposedCode");
        }
        
        public override void Down()
        {
            AddColumn("Readiness.VbaRemediations", "ProposedCode", c => c.String());
        }
    }
}
