namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Migrations
{
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;

    public sealed partial class RemoveProposedCodeColumn : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(RemoveProposedCodeColumn));

        string IMigrationMetadata.Id
        {
            get { return "201903011512117_RemoveProposedCodeColumn"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
